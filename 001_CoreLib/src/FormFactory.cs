/*
 * Holds one license state: where entitlement comes from (a signed bundle, a key code, a trial or
 * nothing), the attempted, entitled and effective modes, and the details shown to the user.
 * OpenStub reads stored values from the delegate and routes to SaveSolution for bundle checks,
 * ClearMenuItem for key checks, or the trial or Free branch. Each check path ends in either
 * ReplaceVector, which rejects with Free, or InsertEmulator, which grants a mode. Most setters
 * call RemoveAspect, which throws after LockLicense, so state changes unlock through JoinDisk
 * first. DisconnectComponent fixes the effective mode, writes it back to the store, locks, and
 * schedules re-checks. loadPreference fetches a new bundle in the background and hands a fresh
 * instance to the delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Utils;
using Seldevel.Common;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;

namespace CoreLib
{
	[Remoting.HasSurrogateType(typeof(Seldevel.Licensing.RemoteLicense))]
	public partial class AssistantFactory : ILicense, IDisposable
	{
		/// <summary>
		/// Supplies the stored settings, the trial helper, the scheduler and the server calls, and
		/// receives finished instances through ApplyLicense and PrintOutline.
		/// </summary>
		MethodOptions _delegate;

		/// <summary>
		/// Parsed bundle, null until SaveSolution runs. Many read-only properties below return a
		/// default value while it is null.
		/// </summary>
		ComponentContext bundle;
		string serializedBundle;
		/// <summary>
		/// Set by SaveSolution when the signature is bad or a local comparison fails.
		/// loadDefinition reads it to decide whether to ask the server for a new bundle.
		/// </summary>
		bool retryFromServer;
		/// <summary>
		/// While true, every setter that calls RemoveAspect throws.
		/// </summary>
		bool locked;
		string id;
		bool serverCheckPending;
		ExceptionBundle exceptionBundle;
		bool applied;
		string messageForUser;
		SubscriptionStatus subscriptionStatus;
		List<LicenseStatusMode> allowedModes;
		EntitlementSource entitlementSource;
		LicenseStatusMode entitledMode;
		LicenseStatusMode effectiveMode;
		LicenseStatusMode attemptedMode;
		string licenseKeyCode;
		DateTime maintenanceGoodThrough;
		InvalidReason invalidReason;
		bool activeTrial;
		bool trialExpired;
		int trialDaysRemaining;
		int daysRunInTrial;
		DateTime trialExpirationDate;
		public int trialRunCount;
		DateTime installDate;
		string userName;
		string email;
		string machineId;
		DateTime buildDate;
		/// <summary>
		/// The same value SaveSolution compares against license.BuildVersion.
		/// </summary>
		string programVersion = FormFactory.JoinDisk.Allocate;

		public AssistantFactory(MethodOptions lic)
		{
			// A new instance starts unlocked, so this guarded setter succeeds here.
			ID = Guid.NewGuid().ToString();

			this._delegate = lic;

			this._delegate.CleanStub(this);

			MachineID = FormFactory.ProductInfo.Allocate;
		}

		/// <summary>
		/// Passed to ComponentContext.SaveSolution when OpenStub parses the stored bundle text.
		/// </summary>
		public static string BundleKey = MenuItemInfo.JoinDisk(41475);

		public void LockLicense()
		{
			this.locked = true;
		}

		/// <summary>
		/// Private, so only this class's own transitions (ReplaceVector, InsertEmulator,
		/// SaveSelection, UpdateFunction) can reopen the guarded setters.
		/// </summary>
		void JoinDisk()
		{
			this.locked = false;
		}

		/// <summary>
		/// Guard at the top of most setters. Writing, for example, Username after InsertEmulator
		/// has locked the instance throws unless JoinDisk ran first.
		/// </summary>
		void RemoveAspect()
		{
			if (this.locked)
			{
				throw new Exception(MenuItemInfo.JoinDisk(39748));
			}
		}

		public string ID
		{
			get { return this.id; }
			set
			{
				RemoveAspect();
				this.id = value;
			}
		}

		/// <summary>
		/// This setter, like those of ExceptionBundle, SubscriptionStatus and AllowedModes, does
		/// not call RemoveAspect. It can therefore be written while locked, as OpenStub does after
		/// ClearMenuItem may have locked.
		/// </summary>
		public bool ServerCheckPending
		{
			get { return this.serverCheckPending; }
			set
			{
				this.serverCheckPending = value;
			}
		}

		public ExceptionBundle ExceptionBundle
		{
			get { return this.exceptionBundle; }
			set { this.exceptionBundle = value; }
		}

		public bool Applied
		{
			get { return this.applied; }
			set
			{
				RemoveAspect();
				this.applied = value;
			}
		}

		public string MessageForUser
		{
			get { return this.messageForUser; }
			set
			{
				RemoveAspect();
				this.messageForUser = value;
			}
		}

		public SubscriptionStatus SubscriptionStatus
		{
			get { return this.subscriptionStatus; }
			set
			{
				this.subscriptionStatus = value;
			}
		}

		public bool IsOK
		{
			// Example: an accepted Professional key gives attempted = entitled = Professional and
			// allowed {Professional, Standard, Free}; an effective mode of Standard then yields
			// true.
			get { return this.AttemptedMode == this.EntitledMode && this.Entitled; }
		}

		public List<LicenseStatusMode> AllowedModes
		{
			get { return this.allowedModes; }
			set
			{
				this.allowedModes = value;
			}
		}

		public EntitlementSource Source
		{
			get { return this.entitlementSource; }
			set
			{
				RemoveAspect();
				this.entitlementSource = value;
			}
		}

		public LicenseStatusMode EntitledMode
		{
			get { return this.entitledMode; }
			set
			{
				RemoveAspect();
				this.entitledMode = value;
			}
		}

		public LicenseStatusMode EffectiveMode
		{
			get { return this.effectiveMode; }
			set
			{
				RemoveAspect();
				this.effectiveMode = value;
			}
		}

		public LicenseStatusMode AttemptedMode
		{
			get { return this.attemptedMode; }
			set
			{
				RemoveAspect();
				this.attemptedMode = value;
			}
		}

		public string LicenseKeyCode
		{
			get { return this.licenseKeyCode; }
			set
			{
				RemoveAspect();
				this.licenseKeyCode = value;
			}
		}

		public DateTime MaintenanceGoodThrough
		{
			get { return this.maintenanceGoodThrough; }
			set
			{
				RemoveAspect();
				this.maintenanceGoodThrough = value;
			}
		}

		public InvalidReason InvalidReason
		{
			get { return this.invalidReason; }
			set
			{
				RemoveAspect();
				this.invalidReason = value;
			}
		}

		public bool Entitled
		{
			// True only when EffectiveMode appears in AllowedModes; see OrderStub.
			get { return this.OrderStub(); }
		}

		public bool Registered
		{
			// Trial and None sources never count as registered.
			get { return this.Source == EntitlementSource.Bundle || this.Source == EntitlementSource.KeyCode; }
		}

		public DateTime IssueDate
		{
			get { return this.bundle == null ? DateTime.MinValue : this.bundle.RequestIssuedTime; }
		}

		public DateTime? StopDate
		{
			get
			{
				return this.bundle == null ? (DateTime?)null : this.bundle.StopDate;
			}
			set
			{
				// Bundle-derived values such as this one and LicenseCount reject writes by
				// throwing. The bundle properties further down ignore writes silently instead.
				throw new Exception(MenuItemInfo.JoinDisk(39856));
			}
		}

		public DateTime ExpirationDate
		{
			get { return this.bundle == null ? DateTime.MinValue : this.bundle.Expiration; }
		}

		public bool ActiveTrial
		{
			get { return this.activeTrial; }
			set
			{
				RemoveAspect();
				this.activeTrial = value;
			}
		}

		public bool TrialExpired
		{
			get { return this.trialExpired; }
			set
			{
				RemoveAspect();
				this.trialExpired = value;
			}
		}

		public int TrialDaysRemaining
		{
			get { return this.trialDaysRemaining; }
			set
			{
				RemoveAspect();
				this.trialDaysRemaining = value;
			}
		}

		public int DaysRunInTrial
		{
			get { return this.daysRunInTrial; }
			set
			{
				RemoveAspect();
				this.daysRunInTrial = value;
			}
		}

		public DateTime TrialExpirationDate
		{
			get { return this.trialExpirationDate; }
			set
			{
				RemoveAspect();
				this.trialExpirationDate = value;
			}
		}

		public int TrialRunCount
		{
			get { return this.trialRunCount; }
			set
			{
				RemoveAspect();
				this.trialRunCount = value;
			}
		}

		public DateTime InstallDate
		{
			get { return this.installDate; }
			set
			{
				RemoveAspect();
				this.installDate = value;
			}
		}

		public string Username
		{
			get { return this.userName; }
			set
			{
				RemoveAspect();
				this.userName = value;
			}
		}

		public string Email
		{
			get { return this.email; }
			set
			{
				RemoveAspect();
				this.email = value;
			}
		}

		public int LicenseCount
		{
			get { return this.bundle == null ? 0 : this.bundle.LicenseCount; }
			set
			{
				throw new Exception(MenuItemInfo.JoinDisk(39897));
			}
		}

		public string LicenseCountString
		{
			get { return this.LicenseCount.ToString(); }
		}

		public string MachineID
		{
			get { return this.machineId; }
			set
			{
				RemoveAspect();
				this.machineId = value;
			}
		}

		public string ProgramVersion
		{
			get { return this.programVersion; }
			set
			{
				RemoveAspect();
				this.programVersion = value;
			}
		}

		public bool HasServerFlag(string FlagName)
		{
			// Without a bundle no server flag is set.
			if (this.bundle == null)
				return false;
			return this.bundle.Flags.Contains(FlagName);
		}

		public string ServerValue(string ParamName)
		{
			if (this.bundle == null)
				return string.Empty;
			return this.bundle.OrderStub(ParamName);
		}

		public bool SimulatorEnabled
		{
			get
			{
				if (this.bundle != null)
				{
					// Both the bundle and its Groups must be non-null, otherwise the result is
					// false.
					if (this.bundle.Groups != null)
					{
						return this.bundle.Groups.Contains(MenuItemInfo.JoinDisk(39948));
					}
				}

				return false;
			}
		}

		public string OveruseOverrideKey
		{
			get
			{
				return this.bundle == null ? null : this.bundle.OveruseOverride;
			}
			// The assigned value is discarded; this value only ever comes from the bundle.
			set
			{
			}
		}

		public string OveruseMessage
		{
			get { return this.bundle == null ? string.Empty : this.bundle.OveruseMessage; }
			set
			{
			}
		}

		public bool CanContinueOveruse
		{
			get { return this.bundle == null ? false : this.bundle.CanOveruseOverride; }
			set
			{
			}
		}

		public string MaintenanceMessage
		{
			get { return this.bundle == null ? string.Empty : this.bundle.MaintenanceMessage; }
			set
			{
			}
		}

		public string MaintenanceURL
		{
			// Returns the URL text only when a bundle exists and the ServerStack.JoinDisk test of
			// its MaintenanceUrl against PluginSite._uri passes; otherwise it returns an empty
			// string.
			get { return this.bundle == null || !ServerStack.JoinDisk(bundle.MaintenanceUrl, PluginSite._uri) ? string.Empty : this.bundle.MaintenanceUrl.OriginalString; }
			set
			{
			}
		}

		public bool IsSubscription
		{
			get { return this.bundle == null ? false : this.bundle.IsSubscription; }
			set
			{
			}
		}

		public DateTime SubscriptionRenewalDate
		{
			get { return this.bundle == null ? DateTime.MinValue : this.bundle.SubRenew; }
			set
			{
			}
		}

		public bool SubscriptionNeedsServerCheck
		{
			// True once the bundle's SubRenew time is earlier than the current UTC time.
			get { return this.bundle == null ? false : bundle.SubRenew < DateTime.UtcNow; }
			set
			{
			}
		}

		public bool CloudConnectEnabled
		{
			get
			{
				return this.bundle?.CloudConnectEnabled ?? false;
			}
			set
			{
			}
		}

		public DateTime BuildDate
		{
			get { return this.buildDate; }
			set
			{
				RemoveAspect();
				this.buildDate = value;
			}
		}

		public void UpdateFunction(ComponentContext lic, string License, string Username)
		{
			// Server refresh is allowed only when lic is not FreshFromServer, so a bundle that has
			// just arrived from the server does not trigger another request.
			this.loadDefinition(lic, License, false, !lic.FreshFromServer);

			// The instance is locked here only if validation ended in InsertEmulator. It is
			// unlocked just long enough to set Username, and finally relocks even if the setter
			// throws.
			if (this.locked)
			{
				this.JoinDisk();

				try
				{
					this.Username = Username;
				}
				finally
				{
					this.LockLicense();
				}
			}
			else
			{
				this.Username = Username;
			}
		}

		public void ViewBookmark(string LicenseKey, string Username)
		{
			// Normalized before parsing, so "  abcd-efgh " is handled as "ABCD-EFGH".
			LicenseKey = LicenseKey.Trim().ToUpper();

			this.Username = Username;

			var key = PluginSettings.OpenStub(LicenseKey, false);

			if (!key.JoinDisk)
			{
				this.ReplaceVector(InvalidReason.InvalidKeyString, key.UpdateFunction);
				return;
			}

			// Only two products are accepted. ClearMenuItem maps activeData to Standard and
			// firstContainer to Professional.
			if (key.Product != PluginSettings.DomainToken.activeData && key.Product != PluginSettings.DomainToken.firstContainer)
			{
				this.ReplaceVector(InvalidReason.WrongProduct, MenuItemInfo.JoinDisk(39973));
				return;
			}

			this.ClearMenuItem(key, Username);
		}

		/// <summary>
		/// Builds state from stored values, in this priority: stored bundle, then stored key code,
		/// then the trial helper, then Free.
		/// </summary>
		public void OpenStub()
		{
			this._delegate.InsertBuilder();

			var client = this._delegate.OpenStub;
			ComponentContext license = null;
			DiskHelper t = this._delegate.UpdateFunction;
			this.MachineID = FormFactory.ProductInfo.Allocate;

			if (client.Allocate)
			{
				// Parses the stored bundle text agw with BundleKey; the result may be null.
				license = ComponentContext.SaveSolution(client.agw, BundleKey, false);

				if (client.LoadSolution && license != null)
				{
					// When a key code is also stored and EditorHelper.JoinDisk of it against the
					// bundle's key is true, the stored bundle text is cleared and the key-code
					// branch below runs instead.
					if (EditorHelper.JoinDisk(client.activeData, license.LicenseKey))
					{
						client.agw = string.Empty;
						license = null;
					}
				}
			}

			if (license != null)
			{
				this.Source = EntitlementSource.Bundle;

				this.loadDefinition(license, license.LicenseKey, false, true);
			}
			else
			{
				if (client.LoadSolution)
				{
					this.Source = EntitlementSource.KeyCode;

					var key = PluginSettings.OpenStub(client.activeData, false);

					this.ClearMenuItem(key, client.firstContainer);

					// A server check is requested for every outcome except an unparseable key,
					// passing the stored key, user name and email.
					if (this.InvalidReason != InvalidReason.InvalidKeyString)
					{
						this.ServerCheckPending = true;

						this._delegate.IncreaseConfig(client.activeData, client.firstContainer, client.sessionCache);
					}
				}
				else if (t != null)
				{
					// Runs the trial helper before CleanStub copies its fields. A trial that is
					// not expired grants Professional.
					t.OpenStub();
					this.CleanStub(t);
					this.Source = EntitlementSource.Trial;

					if (t.OrderStub)
					{
						this.ReplaceVector(InvalidReason.TrialExpired, null);
					}
					else
					{
						this.InsertEmulator(LicenseStatusMode.Professional);
					}
				}
				else
				{
					// With nothing stored the mode is Free, which PrintOutline expands to just
					// Free.
					this.Source = EntitlementSource.None;

					this.InsertEmulator(LicenseStatusMode.Free);
				}
			}
		}

		/// <summary>
		/// Schedules the next re-validation callbacks for the current source; Free needs none.
		/// check holds the earliest time scheduled so far and starts at DateTime.MinValue.
		/// </summary>
		void LoadSolution()
		{
			if (this.EffectiveMode == LicenseStatusMode.Free)
			{
				return;
			}

			this._delegate.Scheduler.SelectDockingPane();

			var check = new DateTime();

			if (this.Source == EntitlementSource.Bundle)
			{
				if (!string.IsNullOrEmpty(this.bundle.SessionID))
				{
					if (this.bundle.SessionTimeoutMinutes != null)
					{
						// For a bundle with a session ID and a timeout, GenerateAction is queued
						// after that many minutes.
						this._delegate.Scheduler.Allocate(DateTime.Now.AddMinutes(bundle.SessionTimeoutMinutes.Value), this.GenerateAction, MenuItemInfo.JoinDisk(40038));
					}
				}

				check = DateTime.MinValue;

				if (this.bundle.IsSubscription)
				{
					var subCheck = this._delegate.DisconnectComponent(this.bundle.SubRenew);
					check = subCheck;

					this._delegate.Scheduler.Allocate(subCheck, this.HideOptions, MenuItemInfo.JoinDisk(40071));
				}

				// check is still MinValue for non-subscription bundles, so this test and the
				// maintenance test below can only pass for subscriptions. A perpetual bundle
				// therefore gets just the expiration callback.
				if (this.bundle.StopDate != null && bundle.StopDate.Value < check)
				{
					check = this.bundle.StopDate.Value;

					this._delegate.Scheduler.Allocate(this.bundle.StopDate.Value, this.OpenStore, MenuItemInfo.JoinDisk(40106));
				}

				if (ImageFactory.JoinDisk(this.bundle.MaintenanceExpiration, System.DateTime.UtcNow))
				{
					if (this.bundle.MaintenanceExpiration < check)
					{
						var maintCheck = this._delegate.DisconnectComponent(this.bundle.MaintenanceExpiration);
						check = maintCheck;

						this._delegate.Scheduler.Allocate(maintCheck, this.OpenStore, MenuItemInfo.JoinDisk(40123));
					}
				}

				// Expiration is scheduled when nothing else was, or when it falls before the
				// earliest time already chosen. Example: a subscription whose renewal check falls
				// before Expiration does not schedule it.
				if (this.bundle.Expiration < check || check == DateTime.MinValue)
				{
					var expCheck = this._delegate.DisconnectComponent(this.bundle.Expiration);
					check = expCheck;

					this._delegate.Scheduler.Allocate(expCheck, this.OpenStore, MenuItemInfo.JoinDisk(40166));
				}
			}
			else if (this.Source == EntitlementSource.KeyCode)
			{
				// The key is parsed again from LicenseKeyCode. A dated key with distribution
				// method sessionCache schedules that date and returns; otherwise the maintenance
				// date, if any, is scheduled.
				var key = PluginSettings.OpenStub(this.LicenseKeyCode, false);

				if (key.OrderStub != null)
				{
					if (key.DistMethod == PluginSettings.NodeAttribute.sessionCache)
					{
						var expiry = this._delegate.DisconnectComponent(key.OrderStub.Value);

						this._delegate.Scheduler.Allocate(expiry, this.OpenStore, MenuItemInfo.JoinDisk(40193));

						return;
					}
				}

				if (key.SelectDockingPane != null)
				{
					var expiry = this._delegate.DisconnectComponent(key.SelectDockingPane.Value);

					this._delegate.Scheduler.Allocate(expiry, this.OpenStore, MenuItemInfo.JoinDisk(40236));

					return;
				}
			}
			else if (this.Source == EntitlementSource.Trial)
			{
				// Trial re-checks fire at the trial helper's RemoveAspect time, the same value
				// CleanStub copies into TrialExpirationDate.
				this._delegate.Scheduler.Allocate(this._delegate.UpdateFunction.RemoveAspect, this.OpenStore, MenuItemInfo.JoinDisk(40293));
			}
		}

		void GenerateAction()
		{
			// The task is discarded. ReplaceControl catches its own exceptions, so nothing escapes
			// this scheduler callback.
			var task = this.ReplaceControl(false);
		}

		/// <summary>
		/// Sends the bundle's session ID to the server. ConfigureAwait(false) lets the rest run on
		/// any thread. Every exception is swallowed, so a failed call simply ends the timeout
		/// cycle.
		/// </summary>
		async Task ReplaceControl(bool Silent)
		{
			if (this.bundle == null)
			{
				return;
			}

			string data;

			try
			{
				data = await this._delegate.DisableDockingPane(this.bundle.SessionID, Silent).ConfigureAwait(false);

				if (Silent)
				{
					// Silent calls only run bundle.RemoveAspect and parse nothing.
					this.bundle.RemoveAspect();
				}

				if (Silent == false)
				{
					var info = Utils.DialogDesignerConfigToken.JoinDisk(data);

					string val;

					// A specific reply value makes the delegate re-check the key, user name and
					// email, and stops without rescheduling.
					if (info.TryGetValue(MenuItemInfo.JoinDisk(109156), out val))
					{
						if (string.Equals(val, MenuItemInfo.JoinDisk(109169)))
						{
							this._delegate.IncreaseConfig(this.LicenseKeyCode, this.Username, this.Email);

							return;
						}
					}

					string timeout;
					if (info.TryGetValue(MenuItemInfo.JoinDisk(42797), out timeout))
					{
						float timeoutMin;
						// Example: a timeout of "15" queues the next GenerateAction 15 minutes
						// from now. An unparseable value queues nothing.
						if (float.TryParse(timeout, out timeoutMin))
						{
							this._delegate.Scheduler.Allocate(DateTime.Now.AddMinutes(timeoutMin), this.GenerateAction, MenuItemInfo.JoinDisk(40038));
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Re-validates through the delegate and reapplies only when the InvalidReason changed, so
		/// a scheduled check that finds the same state changes nothing.
		/// </summary>
		void OpenStore()
		{
			var oldInvalidReason = this._delegate.GetCurrent().InvalidReason;

			var newLicense = this._delegate.ValidateLicense();

			if (oldInvalidReason != newLicense.InvalidReason)
			{
				this._delegate.ApplyLicense(newLicense.ID, newLicense.EffectiveMode);
			}
		}

		void SaveSolution(ComponentContext license, string License, bool Silent)
		{
			// The bundle is stored before any check, so a rejected bundle still feeds the
			// properties and ReplaceVector's AttemptedMode.
			this.bundle = license;

			this.serializedBundle = license.OriginalSerializedBundle;

			this.Source = EntitlementSource.Bundle;

			// Because this is set first, ReplaceVector's own message is used only when
			// license.Message is empty.
			this.MessageForUser = license.Message;

			// -----------
			// Bundle Checks
			// -----------

			if (!license.ValidSignature)
			{
				this.ReplaceVector(InvalidReason.InvalidSignature, null);
				this.retryFromServer = true;
				return;
			}

			if (license.FreshFromServer)
			{
				// Overuse is enforced only for a bundle fresh from the server.
				if (license.Overuse)
				{
					this.ReplaceVector(InvalidReason.Overuse, null);
					return;
				}
			}

			if (!license.KeyOK)
			{
				this.ReplaceVector(InvalidReason.KeyNotOK, null);
				return;
			}

			// Silent skips the machine, version, key and expiry comparisons. loadPreference passes
			// true when it falls back to the old bundle after a server failure. These four tests
			// do not return early, so when several fail the last one wins; for example
			// BundleExpired replaces MachineIDMismatch.
			if (!Silent)
			{
				if (license.MachineSpecificID != FormFactory.ProductInfo.Allocate)
				{ 
					this.ReplaceVector(InvalidReason.MachineIDMismatch, null);
				}

				if (license.BuildVersion != FormFactory.JoinDisk.Allocate) 
				{
					this.ReplaceVector(InvalidReason.VersionMismatch, null);
				}

				if (license.LicenseKey != License)
				{
					this.ReplaceVector(InvalidReason.KeyCodeMismatch, null);
				}

				if (license.LoadSolution)
				{
					this.ReplaceVector(InvalidReason.BundleExpired, null);
				}

				if (this.InvalidReason != InvalidReason.None)
				{
					// Local mismatches let loadDefinition ask the server for a replacement bundle.
					this.retryFromServer = true;
					return;
				}
			}

			if (license.UpdateFunction)
			{
				this.ReplaceVector(InvalidReason.StopTimeExpired, license.Message);
				return;
			}

			if (license.IsSubscription)
			{
				if (license.OpenStub)
				{
					this.ReplaceVector(InvalidReason.SubscriptionExpired, license.Message);
					return;
				}
			}
			else
			{
				bool maintCheck = true;

				// On iOS the check needs license.GenerateAction and a false license.ReplaceControl
				// of the build date. Elsewhere the first matching version comparison between
				// license.Version and the program version decides, falling back to the build-date
				// test.
				if (FormFactory.ProductInfo.ProductOS == Seldevel.Common.ProductOS.iOS)
				{
					maintCheck = license.GenerateAction && !license.ReplaceControl(FormFactory.JoinDisk.BuildDate);
				}
				else if (FileAttribute.JoinDisk(license.Version, FormFactory.JoinDisk.Version))
				{
					maintCheck = license.GenerateAction;
				}
				else if (ResourceService.JoinDisk(license.Version, FormFactory.JoinDisk.Version) && license.GenerateAction)
				{
					maintCheck = true;
				}
				else if (IconAttribute.JoinDisk(license.Version, FormFactory.JoinDisk.Version) && !license.GenerateAction)
				{
					maintCheck = false;
				}
				else
				{
					maintCheck = !license.ReplaceControl(FormFactory.JoinDisk.BuildDate);
				}

				if (!maintCheck)
				{
					this.ReplaceVector(InvalidReason.MaintenanceExpired, license.Message);
					return;
				}
			}

			// Only Standard and Professional editions can be granted from a bundle.
			if (license.Edition != LicenseStatusMode.Standard && license.Edition != LicenseStatusMode.Professional)
			{
				this.ReplaceVector(InvalidReason.EditionNotEntitled, MenuItemInfo.JoinDisk(40324));
				return;
			}

			this.InsertEmulator(license.Edition);
		}	

		/// <summary>
		/// Static pre-check that changes no instance state. It reports only the first failing
		/// reason in message.
		/// </summary>
		public static bool UpdateOptions(string LicenseKey, out PluginSettings key, out string message)
		{
			bool valid = true;

			message = string.Empty;

			key = PluginSettings.OpenStub(LicenseKey, false);

			if (!key.JoinDisk)
			{
				message = MenuItemInfo.JoinDisk(40423);
				valid = false;
			}
			else
			{
				if (key.Product != PluginSettings.DomainToken.activeData && key.Product != PluginSettings.DomainToken.firstContainer)
				{ 
					message = MenuItemInfo.JoinDisk(39973);
					valid = false;
				}
				else
				{
					if (key.OrderStub != null)
					{
						// Example: a key dated two days ago gives TotalDays ≈ 2 > 1, so it is
						// invalid. One day of grace is allowed.
						if ((DateTime.UtcNow - key.OrderStub.Value).TotalDays > 1)
						{
							message = MenuItemInfo.JoinDisk(40536) + key.OrderStub.Value.ToString(MenuItemInfo.JoinDisk(40599));
							valid = false;
						}
					}
				}
			}

			return valid;
		}

		/// <summary>
		/// Runs the key checks in order; the first failure rejects and returns.
		/// </summary>
		void ClearMenuItem(PluginSettings key, string Username)
		{
			this.Source = EntitlementSource.KeyCode;
			
			this.LicenseKeyCode = key.FormattedKey;

			this.Username = Username;

			// AttemptedMode is set before the checks, and ReplaceVector leaves it alone for
			// KeyCode sources. A rejected key therefore still shows which edition was tried. An
			// unmatched product keeps the earlier value.
			switch(key.Product)
			{
				case PluginSettings.DomainToken.activeData:
					this.AttemptedMode = LicenseStatusMode.Standard;
					break;

				case PluginSettings.DomainToken.firstContainer:
					this.AttemptedMode = LicenseStatusMode.Professional;
					break;

				default:
					break;
			}

			// -----------
			// Key Checks
			// -----------

			if (!key.JoinDisk)
			{
				this.ReplaceVector(InvalidReason.InvalidKeyString, key.UpdateFunction);
				return;
			}

			if (key.Allocate)
			{
				this.ReplaceVector(InvalidReason.ServerCheckRequired, null);
				return;
			}

			if (key.SelectDockingPane != null)
			{
				// Rejects a key whose maintenance ended before this build's date.
				if (key.SelectDockingPane.Value < FormFactory.JoinDisk.BuildDate)
				{
					this.ReplaceVector(InvalidReason.KeyMaintenanceExpired, null);
					return;
				}
			}

			if (key.OrderStub != null)
			{
				if ((DateTime.UtcNow - key.OrderStub.Value).TotalDays > 1)
				{
					this.ReplaceVector(InvalidReason.TempKeyExpired, null);
					return;
				}
			}

			// Reached when the product matched neither case and AttemptedMode was still Free.
			if (this.AttemptedMode == LicenseStatusMode.Free)
			{
				this.ReplaceVector(InvalidReason.WrongProduct, null);
				return;
			}

			this.InsertEmulator(this.AttemptedMode);
		}

		public void RefreshFromServer()
		{
			if (this.bundle == null)
			{
				// A server refresh needs an existing bundle to take the key from.
				throw new Exception(MenuItemInfo.JoinDisk(40602));
			}

			this.loadPreference(this.bundle, false);
		}

		/// <summary>
		/// async void, so callers cannot await it; the result reaches the delegate through
		/// PrintOutline. license must not be null, because its key is read first. A new instance is
		/// built instead of changing this one.
		/// </summary>
		async void loadPreference(ComponentContext license, bool ContinueOveruse)
		{
			string lic = license.LicenseKey;

			AssistantFactory newLic = new AssistantFactory(this._delegate);

			Exception error = null;

			ComponentContext newBundle = null;

			try
			{
				newBundle = await this._delegate.InsertEmulator(lic, this.Username, this.Email, license != null && license.PrivacyMode, ContinueOveruse ? license.OveruseOverride : null);
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (newBundle != null && newBundle.ValidSignature)
			{
				// A new, validly signed bundle gets the full checks with fp false, so it never
				// triggers a further retry.
				newLic.loadDefinition(newBundle, lic, false, false);
			}
			else if (license != null)
			{
				// Otherwise the old bundle is re-checked silently, skipping the local comparisons.
				newLic.loadDefinition(license, license.LicenseKey, true, false);
			}
			else
			{
				newLic.ReplaceVector(InvalidReason.InvalidSignature, newBundle.Message);
			}

			if (error != null)
			{
				// A server error is attached to the result even when the fallback bundle was
				// accepted.
				newLic.CleanXmlFile(error);
			}

			this._delegate.PrintOutline(newLic);
		}

		public void ContinueOveruse()
		{
			// The same as RefreshFromServer, but it sends the bundle's OveruseOverride key with
			// the request.
			this.loadPreference(this.bundle, true);
		}

		public override string ToString()
		{
			// One labelled field per Append, with dates formatted by
			// PluginListConfigToken.SaveSolution.
			var ret = new StringBuilder();

			ret.Append(MenuItemInfo.JoinDisk(40643) + (this.Registered ? MenuItemInfo.JoinDisk(40677) : MenuItemInfo.JoinDisk(40666)));
			ret.Append(MenuItemInfo.JoinDisk(40686) + Utils.PluginListConfigToken.SaveSolution(ExpirationDate));
			ret.Append(MenuItemInfo.JoinDisk(40719) + Utils.PluginListConfigToken.SaveSolution(IssueDate));
			ret.Append(MenuItemInfo.JoinDisk(40742) + Utils.PluginListConfigToken.SaveSolution(InstallDate));
			ret.Append(MenuItemInfo.JoinDisk(40769) + this.LicenseCount);
			ret.Append(MenuItemInfo.JoinDisk(40798) + Utils.PluginListConfigToken.SaveSolution(this.MaintenanceGoodThrough));
			ret.Append(MenuItemInfo.JoinDisk(40847) + this.LicenseKeyCode);
			ret.Append(MenuItemInfo.JoinDisk(40884) + this.Username);
			ret.Append(MenuItemInfo.JoinDisk(40921) + this.ProgramVersion);

			return ret.ToString();
		}

		/// <summary>
		/// False while AllowedModes is null, that is, before either ReplaceVector or InsertEmulator
		/// has run.
		/// </summary>
		public bool OrderStub()
		{
			if (this.AllowedModes != null)
			{
				return this.AllowedModes.Contains(this.EffectiveMode);
			}

			return false;
		}

		public bool JoinToolbox()
		{
			// Compares the attempted mode with the delegate's SelectDockingPane mode, and is never
			// true when that mode is Free.
			if (this._delegate.SelectDockingPane == LicenseStatusMode.Free)
			{
				return false;
			}

			return this.AttemptedMode != this._delegate.SelectDockingPane;
		}

		public void CleanXmlFile(Exception Ex)
		{
			this.ExceptionBundle = new ExceptionBundle(Ex);
		}

		void loadDefinition(ComponentContext lic, string License, bool Silent, bool fp)
		{
			this.SaveSolution(lic, License, Silent);

			// When checks failed and fp allows a retry, the bundle's edition is granted
			// provisionally with ServerCheckPending set, and the server request then runs in the
			// background.
			if (!this.Entitled && fp)
			{
				if (this.retryFromServer)
				{
					this.InsertEmulator(lic.Edition, true);
					this.loadPreference(lic, false);
				}
			}
		}

		/// <summary>
		/// Rejects: the entitled mode becomes Free, AllowedModes becomes {Free}, and the instance
		/// is left unlocked. For Bundle sources AttemptedMode takes the bundle edition, for Trial
		/// it takes Professional, and for other sources it keeps its value.
		/// </summary>
		void ReplaceVector(InvalidReason newReason, string message = null)
		{
			this.JoinDisk();

			this.EntitledMode = LicenseStatusMode.Free;

			if (this.Source == EntitlementSource.Bundle)
			{
				if (this.bundle != null)
				{
					this.AttemptedMode = this.bundle.Edition;
				}
			}
			else if (this.Source == EntitlementSource.Trial)
			{
				this.AttemptedMode = LicenseStatusMode.Professional;
			}

			this.AllowedModes = PrintOutline(this.EntitledMode);

			this.InvalidReason = newReason;

			if (string.IsNullOrEmpty(message))
			{
				// With no explicit message, the text for the reason from AllocateImage is used,
				// which is empty for most reasons.
				message = this.AllocateImage();
			}

			if (!string.IsNullOrEmpty(message))
			{
				// An existing message is never overwritten, so the first message stays.
				if (string.IsNullOrEmpty(this.MessageForUser))
				{
					this.MessageForUser = message;
				}
			}

			this.CleanAssistant();
		}

		public string AllocateImage()
		{
			// Only four reasons have their own user text.
			switch (this.InvalidReason)
			{
				case InvalidReason.ServerCheckRequired:
					return MenuItemInfo.JoinDisk(40954);
				case InvalidReason.KeyMaintenanceExpired:
					return MenuItemInfo.JoinDisk(41049);
				case InvalidReason.TempKeyExpired:
					return MenuItemInfo.JoinDisk(41116);
				case InvalidReason.WrongProduct:
					return MenuItemInfo.JoinDisk(41177);
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Grants newMode, clears the reason, refreshes the display fields, and relocks as the last
		/// step.
		/// </summary>
		void InsertEmulator(LicenseStatusMode newMode, bool ServerCheckPending = false)
		{
			this.JoinDisk();

			this.AttemptedMode = newMode;
			this.EntitledMode = newMode;

			this.AllowedModes = PrintOutline(this.EntitledMode);

			this.InvalidReason = InvalidReason.None;

			this.ServerCheckPending = ServerCheckPending;

			this.CleanAssistant();

			this.LockLicense();
		}

		/// <summary>
		/// Picks the effective mode and leaves the instance unlocked; DisconnectComponent relocks
		/// afterward.
		/// </summary>
		public void SaveSelection(LicenseStatusMode Mode)
		{
			this.JoinDisk();

			this.EffectiveMode = Mode;

			if (this.EffectiveMode == LicenseStatusMode.Free) // allow passing of Free into method for Self-Calibrating UI
			{
				// Free means "use the attempted mode". Example: a rejected Professional key gives
				// allowed {Free}; passing Free sets Professional, which is not allowed, so
				// Entitled is false.
				this.EffectiveMode = this.AttemptedMode;
			}

			if (!this.OrderStub())
			{
				if (this.EffectiveMode == LicenseStatusMode.Professional)
				{
					// A disallowed Professional drops to Standard when Standard is allowed.
					if (this.AllowedModes.Contains(LicenseStatusMode.Standard))
					{
						this.EffectiveMode = LicenseStatusMode.Standard;

						return;
					}
				}

				// An earlier, more specific reason is kept.
				if (this.InvalidReason == InvalidReason.None)
				{
					this.InvalidReason = InvalidReason.EffectiveModeNotEntitled;
				}
			}
		}

		/// <summary>
		/// Given an aspect (ex. FreeMode), return the expanded list of entitled modes
		/// </summary>
		public static List<LicenseStatusMode> PrintOutline(LicenseStatusMode EffectiveMode)
		{
			// Example: Professional gives [Professional, Standard, Free]. Any mode other than the
			// three named gives an empty list, so nothing is entitled.
			var ret = new List<LicenseStatusMode>();

			switch (EffectiveMode)
			{
				case LicenseStatusMode.Standard:

					ret.Add(LicenseStatusMode.Standard);
					ret.Add(LicenseStatusMode.Free);

					break;

				case LicenseStatusMode.Professional:

					ret.Add(LicenseStatusMode.Professional);
					ret.Add(LicenseStatusMode.Standard);
					ret.Add(LicenseStatusMode.Free);

					break;

				default:

					if (EffectiveMode == LicenseStatusMode.Free) // Free or default
					{
						ret.Add(LicenseStatusMode.Free);
					}

					break;
			}

			return ret;
		}

		/// <summary>
		/// Copies the trial helper's state into the trial properties and marks the source as Trial.
		/// </summary>
		void CleanStub(DiskHelper trial)
		{
			this.Source = EntitlementSource.Trial;

			this.ActiveTrial = !trial.OrderStub;
			this.TrialExpired = trial.OrderStub;

			this.TrialDaysRemaining = trial.UpdateFunction;	
			this.DaysRunInTrial = trial.SelectDockingPane;

			this.TrialExpirationDate = trial.RemoveAspect;
			this.TrialRunCount = trial.SelectDockingPane;

			this.InstallDate = trial.JoinDisk;
		}

		public void Apply(LicenseStatusMode effectiveMode)
		{
			// The delegate applies by ID, so it must be able to find this instance under that ID.
			this._delegate.ApplyLicense(this.ID, effectiveMode);
		}

		/// <summary>
		/// Order matters: Applied is set while SaveSelection has left the instance unlocked, and
		/// the lock then follows. Scheduling runs only for an entitled mode other than Free.
		/// </summary>
		public void DisconnectComponent(LicenseStatusMode Mode)
		{
			this.SaveSelection(Mode);

			this.ShowPciture();

			this.Applied = true;

			this.LockLicense();

			if (this.Entitled && this.EffectiveMode != LicenseStatusMode.Free)
			{
				this.LoadSolution();
			}
			else
			{
				this._delegate.Scheduler.SelectDockingPane();
			}
		}

		/// <summary>
		/// Same selection and persistence as DisconnectComponent, but without locking or
		/// scheduling.
		/// </summary>
		public void DisableDockingPane(LicenseStatusMode Mode)
		{
			this.SaveSelection(Mode);

			this.ShowPciture();
		}

		/// <summary>
		/// Writes the current key, user name, email, bundle text and effective mode to the
		/// delegate's store, which OpenStub reads on the next run. A bundle with a bad signature is
		/// stored as an empty string, so it is not reloaded.
		/// </summary>
		void ShowPciture()
		{
			var storeInfo = this._delegate.OpenStub;

			storeInfo.activeData = this.LicenseKeyCode;
			storeInfo.firstContainer = this.Username;
			storeInfo.sessionCache = this.Email;

			if (this.bundle != null)
			{
				if (this.bundle.ValidSignature)
				{
					storeInfo.agw = this.bundle.OriginalSerializedBundle;
				}
				else
				{
					storeInfo.agw = string.Empty;
				}
			}
			else
			{
				storeInfo.agw = string.Empty;
			}

			storeInfo.agx = this.EffectiveMode;
		}

		public string[] DebugInfo { get { return this.Allocate(); } set { } }

		/// <summary>
		/// The first line is always present. A trial line is added for Trial sources, and the
		/// bundle dump only when Store is true and a bundle exists.
		/// </summary>
		public string[] Allocate(bool Store = true, bool Settings = true)
		{
			var list = new List<string>();

			var message = string.Format(MenuItemInfo.JoinDisk(41232), ComponentEventArgs.GenerateAction(this), ComponentEventArgs.GenerateAction(this), this.Source, this.InvalidReason);

			if (Settings)
			{
				message += string.Format(MenuItemInfo.JoinDisk(41347), this.LicenseKeyCode);
			}

			list.Add(message);

			if (this.Source == EntitlementSource.Trial)
			{
				list.Add(string.Format(MenuItemInfo.JoinDisk(41372), Utils.PluginListConfigToken.ViewBookmark(this.TrialExpirationDate), this.DaysRunInTrial, Utils.PluginListConfigToken.ViewBookmark(this.InstallDate)));
			}

			if (Store)
			{
				if (this.bundle != null)
				{
					list.Add(string.Format(MenuItemInfo.JoinDisk(41427), bundle.JoinDisk()));
				}
			}

			return list.ToArray();
		}

		public string[] InsertBuilder()
		{
			// Leaves out the key code and the bundle dump.
			return this.Allocate(false, false);
		}

		void CleanAssistant()
		{
			// Reset first, so values left over from a previous source do not survive.
			this.MaintenanceGoodThrough = new DateTime();

			this.SubscriptionStatus = SubscriptionStatus.Terminated;

			if (this.Source == EntitlementSource.Bundle)
			{
				// For a Bundle source, bundle must be non-null here.
				this.LicenseKeyCode = this.bundle.LicenseKey;

				this.Username = this.bundle.OrderStub(MenuItemInfo.JoinDisk(41458));
				this.Email = this.bundle.Email;

				if (!this.bundle.IsSubscription)
				{
					// Perpetual bundles show a local-time maintenance date; subscriptions show a
					// status instead.
					this.MaintenanceGoodThrough = bundle.MaintenanceExpiration.ToLocalTime();
				}
				else
				{
					// When bundle.ViewBookmark is set, a cancelled or terminated subscription, or
					// a false delegate OrderStub, gives Terminated; any other case gives
					// ExpiredNoServer.
					if (bundle.ViewBookmark)
					{
						if (this.bundle.SubscriptionStatus == SubscriptionStatus.Cancelled || this.bundle.SubscriptionStatus == SubscriptionStatus.Terminated || !this._delegate.OrderStub)
						{
							this.SubscriptionStatus = SubscriptionStatus.Terminated;
						}
						else
						{
							this.SubscriptionStatus = SubscriptionStatus.ExpiredNoServer;
						}
					}
					else
					{
						this.SubscriptionStatus = this.bundle.SubscriptionStatus;
					}
				}
			}
			else if (this.Source == EntitlementSource.KeyCode)
			{
				var key = PluginSettings.OpenStub(this.LicenseKeyCode, false);

				if (key.SelectDockingPane != null)
				{
					this.MaintenanceGoodThrough = key.SelectDockingPane.Value;
				}
			}

			// The user name falls back to the stored name and then to the machine name, so it ends
			// up non-empty. The email falls back only to the stored value.
			if (string.IsNullOrEmpty(this.Username))
			{
				this.Username = this._delegate.OpenStub.firstContainer;

				if (string.IsNullOrEmpty(this.Username))
				{
					this.Username = System.Environment.MachineName;
				}
			}

			if (string.IsNullOrEmpty(this.Email))
			{
				this.Email = this._delegate.OpenStub.sessionCache;
			}
		}

		#region Convenience Methods for Aspects - passes through

		/// <summary>
		/// Each method here only forwards this instance to a ComponentEventArgs check.
		/// </summary>
		public bool IsFreeMode()
		{
			return ComponentEventArgs.JoinDisk((ILicense)this);
		}

		public bool IsStdMode()
		{
			return ComponentEventArgs.Allocate(this);
		}

		public bool IsProMode()
		{
			return ComponentEventArgs.RemoveAspect(this);
		}

		public bool IsCloudConnectEnabled()
		{
			return ComponentEventArgs.OrderStub(this);
		}

		public bool IsMaintenanceActive()
		{
			return ComponentEventArgs.SelectDockingPane(this);
		}

		#endregion

		void HideOptions()
		{
			// The subscription-renewal callback does the same re-validation as the other scheduled
			// checks.
			this.OpenStore();
		}

		public void Dispose()
		{
		}
	}
}
