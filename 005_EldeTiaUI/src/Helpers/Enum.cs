/*
 * Three enums name content kinds, image styles and document views. ContentId and DocumentId give
 * each member a GUID string in a Description attribute. ContentImageStyle has plain members only.
 * All three take implicit values counting up from zero, so inserting a member renumbers every
 * member after it.
 */
namespace EldeTia.UI.Helpers
{
    /// <summary>
    /// Each member has its own GUID string, and no two members share one, so a new member needs a
    /// fresh GUID.
    /// </summary>
    public enum ContentId
    {
        [System.ComponentModel.Description("30537B89-EED9-4CA9-8889-8B10678810F9")]
        ComponentContent,
        [System.ComponentModel.Description("29B5494E-928D-4B9B-928E-6F7F810EF595")]
        DeploymentContent,
        [System.ComponentModel.Description("B3F1C7A2-5D84-4E6B-9A0F-2C7E81D4A5B9")]
        TemplateContent,
        [System.ComponentModel.Description("4ECE8288-A0F6-4B4F-860A-E50F3C77A2FF")]
        ConsoleContent,
        [System.ComponentModel.Description("9395FD77-CB09-4DAC-A89F-F215009FDEDB")]
        ViewHistoryContent,
        [System.ComponentModel.Description("F5765232-1260-4FF2-B7FF-002E5F984EE3")]
        VersionControlOutgoingContent,
        [System.ComponentModel.Description("6EF6D5A1-4E94-4C10-8C77-7EEC9D3761A8")]
        VersionControlIncomingContent,
        [System.ComponentModel.Description("78A1A70D-5028-4792-AF4C-53C1FAD0ED5B")]
        VersionControlMergeConflicts,
        [System.ComponentModel.Description("31537003-9010-4DE8-A624-D2B69A287A23")]
        PackageManager,
    }

    /// <summary>
    /// Some names match ContentId, but the int values differ: ConsoleContent is 1 here and 3 there,
    /// and PackageManager is 6 here and 8 there. Casting between the two enums therefore picks the
    /// wrong member.
    /// </summary>
    public enum ContentImageStyle
    {
        ComponentContent,
        ConsoleContent,
        UsesLookupsContent,
        IsUsedByLookupsContent,
        BasketContent,
        SearchContent,
        PackageManager
    }

    /// <summary>
    /// The identifying GUID is in each member's Description, not in its int value of 0 to 5.
    /// </summary>
    public enum DocumentId
    {
        [System.ComponentModel.Description("13665A35-5EB6-428D-A764-B76E2598A6AA")]
        AllComponentsView,
        [System.ComponentModel.Description("5BE5C980-00C9-45F1-844A-ECB59365F5F3")]
        UsesLookupsView,
        [System.ComponentModel.Description("CE11E2BD-8D93-46BE-A63F-EFD5DE14423B")]
        IsUsedByLookupsView,
        [System.ComponentModel.Description("D5A23447-9A83-44C0-A6FD-9C66AF0FC0CE")]
        BasketContentsView,
        [System.ComponentModel.Description("A2D9D782-6DDD-45DB-986E-85F8EF73F69E")]
        SearchContentsView,
        [System.ComponentModel.Description("EF0D582B-C363-4367-A205-6BE062FBF676")]
        PackageManagerView,
    }
}
