namespace VALNEVIK.Huxley.Utilities.Configuration
{
    using System.Configuration;

    /// <summary>
    ///   The cloud client settings of the application's configuration file (section cloudClientConfiguration).
    /// </summary>
    public class CloudClientConfigurationSection : ConfigurationSection
    {
        private const string SectionName = "cloudClientConfiguration";

        /// <summary>
        ///   The section in the application's configuration, or the defaults when it has none.
        /// </summary>
        public static CloudClientConfigurationSection Configuration
        {
            get { return ConfigurationManager.GetSection(SectionName) as CloudClientConfigurationSection ?? new CloudClientConfigurationSection(); }
        }

        [ConfigurationProperty("provisionCloudFileMaxPollTimeSeconds", DefaultValue = 300)]
        public int ProvisionCloudFileMaxPollTimeSeconds
        {
            get { return (int)this["provisionCloudFileMaxPollTimeSeconds"]; }
        }
    }
}
