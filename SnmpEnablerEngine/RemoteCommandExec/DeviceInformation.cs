namespace RemoteCommandExec
{
    /// <summary>
    /// Host and credentials a command is executed with
    /// </summary>
    public class DeviceInformation
    {
        public string Device { get; set; }

        public string Domain { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Login in the form Domain\Login, or Login alone when there is no domain
        /// </summary>
        public string FullLogin
        {
            // Example: Domain "LAB" and Login "admin" give LAB\admin, while a null or empty Domain
            // gives admin.
            get { return string.IsNullOrEmpty(Domain) ? Login : Domain + "\\" + Login; }
        }
    }
}
