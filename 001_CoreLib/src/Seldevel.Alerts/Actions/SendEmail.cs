using System;
using System.Threading.Tasks;

using CoreLib;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// The e-mail alert action. A fired action is queued on <see cref="CoreLib.DatabaseType"/> (once, however
    /// often it fires before the queue gets to it) and sent with the server's e-mail settings.
    /// </summary>
    public class SendEmail : AlertAction
    {
        private static readonly DatabaseType _queue = new DatabaseType();

        public override string TypeID => nameof(SendEmail);

        public override string TypeName => "Send e-mail";

        [Setting(defaultValue: "", isRequiredValue: true)]
        public string Recipients { get; set; }

        [Setting("Alert {{AlertName}} on {{Host.PreferredName}}", ProductOS.NotSpecified)]
        public string Subject { get; set; }

        [Setting("The alert {{AlertName}} fired for {{Host.FullDisplayName}} at {{Now}}.\n\n{{HistoryData}}", ProductOS.NotSpecified)]
        public string Body { get; set; }

        protected override void PerformStart()
        {
        }

        protected override void PerformStop()
        {
            _queue.Allocate(this);
        }

        public override void PerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            _queue.RemoveAspect(this);
            LastPerformResultDescription = $"Queued an e-mail to {Recipients}";
        }

        public override string PerformTestAlert()
        {
            try
            {
                Task.Run(() => Send()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return $"Sent an e-mail to {Recipients}";
        }

        /// <summary>
        /// Renders the subject and the text and HTML bodies from the alert's current data and sends them.
        /// Called by the send queue.
        /// </summary>
        internal Task Send()
        {
            AlertTemplateDataSource defaultSource = CreateDefaultTemplateDataSource();
            AlertConditionConfig conditionConfig = Alert?.Condition?.GetConfig();
            AlertTemplateDataSource textSource = defaultSource;
            AlertTemplateDataSource htmlSource = null;
            if (conditionConfig != null)
            {
                var emailSource = EmailAlertTemplateDataSource.Create(defaultSource, conditionConfig);
                emailSource.IsHtml = false;
                textSource = emailSource;
                htmlSource = EmailAlertTemplateDataSource.Create(defaultSource, conditionConfig);
            }
            string subject = RenderTemplate(Subject ?? string.Empty, defaultSource, null, true);
            string body = RenderTemplate(Body ?? string.Empty, textSource);
            string htmlBody = htmlSource == null ? null : RenderTemplate(Body ?? string.Empty, htmlSource);
            return SmtpUtil.SendEmail(AlertSystem.EmailSettings, Recipients ?? string.Empty, subject, body, htmlBody);
        }

        /// <summary>
        /// A failed send of the queue is reported like any other delayed action error.
        /// </summary>
        internal void ReportSendFailure(Exception ex)
        {
            TriggerContextException(ex);
        }
    }
}
