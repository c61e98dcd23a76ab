namespace AnhangExporter.Core
{
    public static class AnhangExporterDefinitions
    {
        public const string SOFTWARE_NAME = "AnhangExporter-License";
        public const int SOFTWARE_ID = 4;
    }

    public enum Features
    {
        PRO = 4,
    }

    public enum Benachrichtigungsmails
    {
        keinemails = 0,
        beifehlern = 1,
        immer = 2
    }

    /// <summary>
    /// Explicit values keep each member's number fixed if members are reordered or added.
    /// </summary>
    public enum RegistrySettingsType
    {
        XML = 0,
        JSON = 1
    }
}
