namespace Torritix.Asimov.Update
{
    /// <summary>
    /// Credential for a proxy, whose password is kept protected.
    /// </summary>
    public class ProxyCredential
    {
        /// <summary>
        /// User name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Base64 text of the password protected by DPAPI for the current user
        /// </summary>
        public string EncryptedCredential { get; set; }

        /// <summary>
        /// Domain of the user
        /// </summary>
        public string Domain { get; set; }
    }
}
