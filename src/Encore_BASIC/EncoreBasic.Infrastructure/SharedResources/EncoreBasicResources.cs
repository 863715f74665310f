using System.Resources;

namespace Obtedex.EncoreBasic.Infrastructure.SharedResources
{
    /// <summary>
    /// The strings that the parts of Encore Basic share.
    /// </summary>
    public static class EncoreBasicResources
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager(typeof(EncoreBasicResources));

        public static string GetStringResource(string name)
        {
            return _resourceManager.GetString(name);
        }
    }
}
