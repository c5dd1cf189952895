namespace MelnoRix.Efb.Restart
{
    /// <summary>
    /// Registry hives that RegistryHandler opens.
    /// </summary>
    public enum RegistryMainKeys
    {
        HKLM
    }
}
