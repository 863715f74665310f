/*
 * Seven named constants, implicitly numbered 0 to 6 in declaration order.
 */
namespace Obtedex.EncoreBasic.DataCardUtilitiesPresenter
{
    public enum FormInfoText 
    {
        /// <summary>
        /// Value 0, the default of any unassigned field of this type.
        /// </summary>
        UpdatingReaders,
        NoMediaFound,
        MultipleRICards,
        NoNonObtedexMediaPresent,
        InitializeMediaHeader,
        MediaAlreadyInitialized,
        UnknownFailure,
    }
}
