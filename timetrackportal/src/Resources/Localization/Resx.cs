/*
 * Gives typed access to the portal's localized strings. Every property looks up the resource whose
 * name equals its own, through one shared ResourceManager and the current UI culture.
 * Shared.Rm_GetString uses the same manager with an explicit language instead.
 */
using System.Resources;

namespace time.track.resources.Resources.Localization
{
    /// <summary>The portal's strings, read from Resx.resx.</summary>
    public static class Resx
    {
        /// <summary>
        /// The base name must match the embedded resource's full name in this assembly, or lookups
        /// fail at run time.
        /// </summary>
        public static readonly ResourceManager ResourceManager =
            new ResourceManager("time.track.resources.Resources.Localization.Resx", typeof(Resx).Assembly);

        /// <summary>
        /// Without a culture argument, GetString uses the thread's current UI culture and returns
        /// null for a name that has no resource.
        /// </summary>
        private static string Get(string name) => ResourceManager.GetString(name);

        /// <summary>
        /// nameof keeps each property name and its resource key identical, so renaming a property
        /// changes the key it looks up.
        /// </summary>
        public static string Absences => Get(nameof(Absences));
        public static string AllM => Get(nameof(AllM));
        public static string Consult => Get(nameof(Consult));
        public static string CreateFile => Get(nameof(CreateFile));
        public static string Employees => Get(nameof(Employees));
        public static string EndDate => Get(nameof(EndDate));
        public static string ErrorCreatingFile => Get(nameof(ErrorCreatingFile));
        public static string ExportType => Get(nameof(ExportType));
        public static string Exportation => Get(nameof(Exportation));
        public static string ExtraHours => Get(nameof(ExtraHours));
        public static string ExtraHrs => Get(nameof(ExtraHrs));
        public static string FileCreatedSuccess => Get(nameof(FileCreatedSuccess));
        public static string ImportExport => Get(nameof(ImportExport));
        public static string Movements => Get(nameof(Movements));
        public static string NightWork => Get(nameof(NightWork));
        public static string NoDataToDisplayCheckIfHaveCodesParameterized => Get(nameof(NoDataToDisplayCheckIfHaveCodesParameterized));
        public static string PhcManagementSoftware => Get(nameof(PhcManagementSoftware));
        public static string StartDate => Get(nameof(StartDate));
        public static string TheStartDateMayNotExceedTheEndDate => Get(nameof(TheStartDateMayNotExceedTheEndDate));
        public static string TheTableHasNoData => Get(nameof(TheTableHasNoData));
        public static string Vacations => Get(nameof(Vacations));
        public static string YouMustSelectAtLeastOneEmployee => Get(nameof(YouMustSelectAtLeastOneEmployee));
        /// <summary>
        /// Used by BasePageExtended.ValidateUserAccess as its two refusal messages.
        /// </summary>
        public static string ModuleNotLicensed => Get(nameof(ModuleNotLicensed));
        public static string UserNotSignedIn => Get(nameof(UserNotSignedIn));
        /// <summary>
        /// Set as the grid's empty text by BasePageExtended.ConfigureGridResources.
        /// </summary>
        public static string NoDataToDisplay => Get(nameof(NoDataToDisplay));
    }
}
