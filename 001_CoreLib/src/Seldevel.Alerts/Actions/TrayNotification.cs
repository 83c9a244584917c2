/*
 * Client-side alert action that signals alerts through the system tray by calling two delegates
 * supplied by the host, which must be assigned before the action runs. PerformAction reacts only
 * to changed states: entering DatabaseFactory.firstContainer can turn the tray icon red and pop up
 * a message rendered from PopupMessageTemplate, and entering DatabaseFactory.activeData turns the
 * icon back. _hasRegisteredRedIcon remembers an outstanding red icon so that PerformStop can
 * restore it.
 */
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Common;
using Seldevel.Persistence;
using MetaUI;

using CoreLib;
using Seldevel.Alerts;

namespace Seldevel.Alerts.Actions {
	public class TrayNotification : AlertAction {

		public delegate void PerformTrayNotificationDelegate(string title, string message, bool showRedIcon);
		public delegate void PerformTrayIconChangeDelegate(bool makeRed);

		[Setting("true", ProductOS.NotSpecified, true)]
		public bool ChangeIconRed { get; set; }
		[Setting("true", ProductOS.NotSpecified, true)]
		public bool ShouldPopupMessage { get; set; }


		[Setting("Alert on {{Host.PreferredName}}", ProductOS.NotSpecified, true)]
		public string PopupMessageTemplate { get; set; }

		[MetaSettingIgnore()]
		public PerformTrayNotificationDelegate PerformTrayNotification { get; set; }

		[MetaSettingIgnore()]
		public PerformTrayIconChangeDelegate PerformTrayIconChange { get; set; }

		/// <summary>
		/// True from the moment the icon is turned red until an activeData change turns it back, so
		/// PerformStop only restores the icon when it may still be red.
		/// </summary>
		private bool _hasRegisteredRedIcon = false;

		public TrayNotification() {

			StateTrigger = ConditionStateTrigger.AlwaysNotifyAction;

		}

		public override string TypeID {
			get {
				return MenuItemInfo.JoinDisk(74827);
			}
		}

		public override string TypeName {
			get {
				return MenuItemInfo.JoinDisk(74860);
			}
		}

		public override bool ClientSide {
			get {
				return true;
			}
		}

		public override void PerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs) {

			// Both branches require didChange, so a repeated report of the same state neither pops
			// up the message again nor toggles the icon again.
			if (state == DatabaseFactory.firstContainer && didChange) {
				if (ChangeIconRed) {
					_hasRegisteredRedIcon = true;
					this.PerformTrayIconChange(true);
				}

				if (ShouldPopupMessage) {
					var popupMessage = CreateAlertMessage();
					var popupTitle = string.Format(MenuItemInfo.JoinDisk(74895), this.Alert.Name);

					SendTrayNotification(popupTitle, popupMessage, ChangeIconRed);
				}


			}

			if (state == DatabaseFactory.activeData && didChange) {
				if (ChangeIconRed) {
					_hasRegisteredRedIcon = false;
					this.PerformTrayIconChange(false);
				}
			}



		}

		private void SendTrayNotification(string title, string message, bool showRedIcon) {
			PerformTrayNotification(title, message, showRedIcon);
		}


		private string CreateAlertMessage() {
			return this.RenderTemplate(PopupMessageTemplate);
		}

		/// <summary>
		/// Sends a notification whatever the settings are: the message is the rendered template
		/// when popups are enabled, a separate lookup text when only the icon is enabled, and the
		/// default lookup text otherwise. The return value is always null.
		/// </summary>
		public override string PerformTestAlert() {

			var title = MenuItemInfo.JoinDisk(74926);
			var message = MenuItemInfo.JoinDisk(74967);
			if (ShouldPopupMessage) {
				message = CreateAlertMessage();
			} else if (ChangeIconRed) {
				message = MenuItemInfo.JoinDisk(74980);
			}
			SendTrayNotification(title, message, ChangeIconRed);
			return null;
		}

		protected override void PerformStart() {
		}

		protected override void PerformStop() {
			// Skipped when no red icon is outstanding, so stopping an action that never fired does
			// not call the icon delegate.
			if (_hasRegisteredRedIcon) {
				PerformTrayIconChange(false);
			}
		}

		public override void StubPerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs) {
			// The stub run only records a result description and calls neither delegate.
			this.LastPerformResultDescription = MenuItemInfo.JoinDisk(75033);
		}
	}
}
