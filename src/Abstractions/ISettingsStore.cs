namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>
    /// Host-neutral settings boundary.
    /// </summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// A load that needs no key is addressed by the settings type.
        /// </summary>
        T Load<T>() where T : class;
        void Save<T>(T settings) where T : class;
    }
}
