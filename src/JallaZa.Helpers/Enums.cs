namespace JallaZa.Helpers
{
    /// <summary>
    /// The kind of program that hosts the library; WPF resources are touched only for WPF.
    /// </summary>
    public enum ApplicationTypeEnum
    {
        Console,
        WPF
    }

    /// <summary>
    /// The colour themes offered in the settings (resources strEnum_ThemeEnum_*).
    /// </summary>
    public enum ThemeEnum
    {
        Light,
        Dark
    }
}
