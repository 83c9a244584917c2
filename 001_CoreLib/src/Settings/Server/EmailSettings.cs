namespace Seldevel.Settings.Server
{
    /// <summary> SMTP settings for the e-mail alert action. </summary>
    public class EmailSettings : SettingsBase
    {
        [Setting]
        public string SmtpServer { get; set; }

        [Setting(25)]
        public int ServerPort { get; set; }

        [Setting(true)]
        public bool UseStartTls { get; set; }

        [Setting]
        public bool UseSmtpAuth { get; set; }

        [Setting]
        public string SmtpServerUsername { get; set; }

        [Setting]
        public string SmtpServerPassword { get; set; }

        [Setting]
        public string ReturnAddress { get; set; }
    }
}
