/*
 * Hosts the RDP ActiveX control for one ItemComputer in its own window. The constructor shows a
 * waiting window, sizes the control from the primary screen and configures server, credentials,
 * domain and security settings. It then starts a worker thread that asks the Aether control
 * component for the RDP port. On success the worker raises ComputerPortObtained with the computer
 * id, and the handler marshals DoConnect to the UI thread, which sets the port, connects and
 * replaces the waiting window with this one. Logon errors and disconnect reasons become message
 * boxes, and disconnect, confirmed close and window close all end in ShutDownRemoteWindow.
 */
using System;
using System.Windows;
using MSTSCLib;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.Properties;
using AxHost = System.Windows.Forms.AxHost;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;
using Thread = System.Threading.Thread;
using ThreadPriority = System.Threading.ThreadPriority;

namespace PocketCloudDesktopApp.UserControls
{
	public partial class RemoteWindow
	{
		/// <summary>
		/// These three codes are matched against e.lError in rdp_OnLogonError.
		/// </summary>
		public const int			ERROR_CODE_ACCESS_DENIED						= -1;
		public const int			LOGON_FAILED_BAD_PASSWORD						= 0;
		public const int			LOGON_FAILED_UPDATE_PASSWORD					= 1;

		/// <summary>
		/// The SSL_ERR values and the disconnectReason values are matched against e.discReason in
		/// rdp_OnDisconnected.
		/// </summary>
		public const int			SSL_ERR_ACCOUNT_DISABLED						= 0x00000B07;
		public const int			SSL_ERR_ACCOUNT_EXPIRED							= 0x00000E07;
		public const int			SSL_ERR_ACCOUNT_LOCKED_OUT						= 0x00000D07;
		public const int			SSL_ERR_ACCOUNT_RESTRICTION						= 0x00000C07;
		public const int			SSL_ERR_LOGON_FAILURE							= 0x00000807;
		public const int			SSL_ERR_NO_AUTHENTICATING_AUTHORITY				= 0x00001807;
		public const int			SSL_ERR_NO_SUCH_USER							= 0x00000A07;
		public const int			SSL_ERR_PASSWORD_EXPIRED						= 0x00000F07;
		public const int			SSL_ERR_PASSWORD_MUST_CHANGE					= 0x00001207;

		/// <summary>
		/// unchecked is required because these literals exceed int.MaxValue; the cast keeps the bit
		/// pattern, giving the negative int that lError is compared with.
		/// </summary>
		public const int			STATUS_ACCOUNT_RESTRICTION						= unchecked((int)0xC000006E);
		public const int			STATUS_LOGON_FAILURE							= unchecked((int)0xC000006D);
		public const int			STATUS_PASSWORD_MUST_CHANGE						= unchecked((int)0xC0000224);
		public const int			disconnectReasonByServer						= 0x00000003;
		public const int			disconnectReasonConnectionTimedOut				= 0x00000108;
		public const int			disconnectReasonLicensingFailed					= 0x00000808;
		public const int			disconnectReasonPasswordRequired				= 0x00000B09;
		public const int			disconnectReasonRemoteByUser					= 0x00000002;
		public const int			disconnectReasonTimeoutOccurred					= 0x00000704;

		/// <summary>
		/// Raised from the worker thread in ObtainAetherPort with the computer id as PropertyName,
		/// so its handlers run off the UI thread.
		/// </summary>
		private event PropertyChangedEventHandler ComputerPortObtained;
		/// <summary>
		/// The waiting window is closed in ShowThisWindow, GiveFailureMessage and CleanUp,
		/// whichever path is taken.
		/// </summary>
		private RemoteWindowWaiting m_Waiting;
		private ItemComputer m_CurrentComputer;

		private void OnComputerPortObtained(string propertyName)
		{
			if (ComputerPortObtained != null) ComputerPortObtained(this, new PropertyChangedEventArgs(propertyName));
		}

		public ItemComputer CurrentComputer { get { return m_CurrentComputer; } }

		public RemoteWindow(ItemComputer computer)
		{
			InitializeComponent();

			m_CurrentComputer = computer;
			m_Waiting = new RemoteWindowWaiting(computer, Properties.Resources.Lbl_ConnectingTo + " " + m_CurrentComputer.TitleClean + "...", false);
			m_Waiting.Show();
			// Subscribed before ConstructRdp starts the port lookup, which may finish at once.
			ComputerPortObtained += ItemComputer_ComputerPortObtained;
			// ConstructRdp sizes the control, and InitRdp then starts the port lookup thread as
			// its last step.
			ConstructRdp();

			MouseDown += (sender, e) => DragMove();
			Loaded += RemoteWindow_Loaded;
		}

		/// <summary>
		/// This show's the RDP window itself.
		/// </summary>
		private void ShowThisWindow()
		{
			try
			{
				Title			= m_CurrentComputer.Title;
				Show();
				// The RDP window is shown before the waiting window closes, so there is no moment
				// with neither on screen.
				m_Waiting.Close();
			}
			catch(Exception x)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[?ShowThisWindow] Failed to Show RDP window. " + x.Message);
			}
		}

		public new void DragMove()
		{
			try { base.DragMove(); } catch { }
		}

		private void RemoteWindow_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void rdp_OnRequestEnterFullScreen(object sender, EventArgs e)
		{
		}

		private void rdp_OnRequestLeaveFullScreen(object sender, EventArgs e)
		{
			// With ContainerHandledFullScreen set, leaving full screen is done here by restoring a
			// normal bordered window.
			WindowState		= WindowState.Normal;
			WindowStyle		= WindowStyle.SingleBorderWindow;
		}

		private void rdp_OnRequestContainerMinimize(object sender, EventArgs e)
		{
			WindowState		= WindowState.Minimized;
			WindowStyle		= WindowStyle.SingleBorderWindow;
		}

		/// <summary>
		/// Triggered when clicked on Close 'x' button.
		/// </summary>
		private void rdp_OnConfirmClose(object sender, AxMSTSCLib.IMsTscAxEvents_OnConfirmCloseEvent e)
		{
			string			msg				= Properties.Resources.Wrn_SessionDisconnected;
			MessageBoxResult result			= MessageBox.Show(msg, Properties.Resources.Lbl_PocketCloud, MessageBoxButton.OKCancel);
			// Cancel keeps the session running; OK tears it down.
			if (result == MessageBoxResult.Cancel) return;
			ShutDownRemoteWindow("2. rdp_OnConfirmClose");
		}

		/// <summary>
		/// Clears saved passwords whenever failed to connect.
		/// </summary>
		public void ClearSaveInfo()
		{
			if (m_CurrentComputer != null)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[ClearSaveInfo] Logininfo no more to BeginAnimation saved for " + m_CurrentComputer.Title);
				// Turning off SaveLoginInfo stops RemoteLoginWindow from pre-filling these
				// credentials next time.
				m_CurrentComputer.SaveLoginInfo = false;
			}
		}

		public void ShutDownRemoteWindow(string fromwhere)
		{
			try
			{
				MainWindow.TheMainWindow.TalnerelMessage("[~*~] Closing RDP window from [" + fromwhere + "]");
				// Exceptions here are swallowed so that CleanUp and Close still run.
				MainWindow.TheMainWindow.RemoteWindowsRdp.Remove(m_CurrentComputer.Id);
			}
			catch { }

			CleanUp();
			Close();
		}

		/// <summary>
		/// Cleanup event subscribers for this class and shuts down connection to remote host.
		/// </summary>
		private void CleanUp()
		{
			try
			{
				// Detaching the handler makes OnComputerPortObtained a no-op, so a port result
				// that arrives after shutdown does not start DoConnect.
				ComputerPortObtained	-= ItemComputer_ComputerPortObtained;
				if (m_rdp						!= null) m_rdp.Disconnect();
				m_Waiting.Close();
			}
			catch { }
		}

		private void ConstructRdp()
		{
			((System.ComponentModel.ISupportInitialize)(m_rdp)).BeginInit();
			// The control takes 90% of the primary screen, e.g. 1920x1080 gives 1728x972. The
			// window's maximum adds the scrollbar width, and for height the caption and scrollbar
			// heights, minus 1, and the window opens at that maximum.
			m_rdp.Width = (int)(SystemParameters.PrimaryScreenWidth * 0.9);
			m_rdp.Height = (int)(SystemParameters.PrimaryScreenHeight * 0.9);
			MaxWidth = m_rdp.Width + SystemParameters.VerticalScrollBarWidth - 1; 
			MaxHeight = m_rdp.Height + SystemParameters.WindowCaptionHeight + SystemParameters.HorizontalScrollBarHeight - 1;
			Width = MaxWidth;
			Height = MaxHeight;
			((System.ComponentModel.ISupportInitialize)(m_rdp)).EndInit();
			
			InitRdp(m_CurrentComputer, m_rdp);
		}

		/// <summary>
		/// Configures the RDP control for the given computer.
		/// </summary>
		/// <param name="computer">ItemComputer</param>
		/// <param name="rdp">Rdp-host</param>
		private void InitRdp(ItemComputer computer, AxMSTSCLib.AxMsTscAxNotSafeForScripting rdp)
		{
			try
			{
				rdp.Server		= computer.IpAddress;		/* target machine */
				rdp.UserName	= computer.UserName;

				if (m_CurrentComputer.IsWinXP64or2003)
				{
					rdp.Domain	= computer.DomainName.Trim();	// so, no more using 127.0.0.1
					MainWindow.TheMainWindow.TalnerelMessage("[InitRdp] xp64-RDP-Domain is: " + rdp.Domain);
				}
				else
				{
					rdp.Domain = (String.IsNullOrEmpty(computer.DomainName)) ? "127.0.0.1" : computer.DomainName;
					MainWindow.TheMainWindow.TalnerelMessage("[InitRdp] RDP-Domain is: " + rdp.Domain);
				}

				try
				{
					// The as-cast yields null when the control lacks this interface. The inner try
					// keeps a failure here from aborting setup, while credential prompting is
					// turned off when supported.
					IMsRdpClientNonScriptable5 nonScriptable5 = rdp.GetOcx() as IMsRdpClientNonScriptable5;
					if (nonScriptable5 != null) nonScriptable5.AllowPromptingForCredentials = false;
				}
				catch {}

				// This is a direct cast, so a missing interface throws into the outer catch and
				// shows the initialization failure.
				var nonScriptable = (IMsTscNonScriptable) rdp.GetOcx();
				nonScriptable.ClearTextPassword				= computer.Password;

				var advancedSettings = (IMsRdpClientAdvancedSettings)rdp.AdvancedSettings;
				// The control then raises the full-screen request events instead of switching to
				// full screen itself.
				advancedSettings.ContainerHandledFullScreen = 1;
				Title										= computer.Title;

				rdp.OnConfirmClose							+= rdp_OnConfirmClose;
				rdp.OnDisconnected							+= rdp_OnDisconnected;
				rdp.OnLogonError							+= rdp_OnLogonError;
				rdp.OnFatalError							+= rdp_OnFatalError;
				rdp.OnAutoReconnecting						+= rdp_OnAutoReconnecting;
				rdp.Name									= computer.Title;

				// CredSSP is enabled only for non-XP64/2003 targets with a password. Each
				// interface version is tried in its own try, so a failure on version 6 does not
				// skip version 7.
				if (!m_CurrentComputer.IsWinXP64or2003 && !String.IsNullOrEmpty(computer.Password))
				{
					try
					{
						var settings							= (IMsRdpClientAdvancedSettings6)rdp.AdvancedSettings;
						settings.EnableCredSspSupport			= true;
						MainWindow.TheMainWindow.TalnerelMessage("[InitRdp] NLA settings set for non-xp-64.");
					}
					catch (Exception x)
					{
						MainWindow.TheMainWindow.TalnerelMessage("[?InitRdp] This exception is likely on XP os (6). " + x.Message);
					}

					try
					{
						var settings											 = (IMsRdpClientAdvancedSettings7)rdp.AdvancedSettings;
						settings.EnableCredSspSupport							 = true;
						// With auto-reconnect off, a dropped session goes straight to
						// OnDisconnected and shuts the window.
						settings.EnableAutoReconnect							 = false;
						MainWindow.TheMainWindow.TalnerelMessage("InitRdp] NLA settings set for non-xp-64.");
					}
					catch (Exception x)
					{
						MainWindow.TheMainWindow.TalnerelMessage("[?InitRdp] This exception is likely on XP os (7). " + x.Message);
					}
				}

				// Only reached when every step above succeeded; any exception skips the port
				// lookup and resets IsConnecting.
				ObtainAetherPortThreaded(computer);
			}
			catch(Exception x)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[?InitRdp] " + x.Message);
				GiveFailureMessage(Properties.Resources.Lbl_NoInitialization);
				computer.IsConnecting = false;
			}
		}

		private void rdp_OnAutoReconnecting(object sender, AxMSTSCLib.IMsTscAxEvents_OnAutoReconnectingEvent e)
		{
			
		}

		private void rdp_OnFatalError(object sender, AxMSTSCLib.IMsTscAxEvents_OnFatalErrorEvent e)
		{
			
		}

		private void DisplayError(string message)
		{
			// The Hand image shows the stop/error icon.
			MessageBox.Show(message, Properties.Resources.Lbl_PocketCloud, MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		private void rdp_OnLogonError(object sender, AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEvent e)
		{
			int				errorCode					= e.lError;
			// Codes not listed show nothing, and a logon error does not close the window by
			// itself.
			switch (errorCode)
			{
				case RemoteWindow.STATUS_ACCOUNT_RESTRICTION	:	DisplayError(Properties.Resources.Err_AuthenticationBlocked);
																break;
				case RemoteWindow.STATUS_LOGON_FAILURE			:	DisplayError(Properties.Resources.Err_LogonFailed);
																break;
				case RemoteWindow.STATUS_PASSWORD_MUST_CHANGE	:	DisplayError(Properties.Resources.Err_PasswordExpired);
																break;
				case RemoteWindow.LOGON_FAILED_BAD_PASSWORD		:	DisplayError(Properties.Resources.Inf_InvalidCredentials);
																break;
				case RemoteWindow.LOGON_FAILED_UPDATE_PASSWORD	:	DisplayError(Properties.Resources.Err_PasswordExpired);
																break;
				case RemoteWindow.ERROR_CODE_ACCESS_DENIED		:	DisplayError(Properties.Resources.Err_DeniedAccess);
																break;
				default											:	break;
			}
		}

		private void rdp_OnDisconnected(object sender, AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEvent e)
		{
			MainWindow.TheMainWindow.TalnerelMessage("--------------> The reason for disconnect is: " + e.discReason);
			// Each known reason shows its message; SSL_ERR_LOGON_FAILURE also clears the
			// saved-login flag.
			switch (e.discReason)
			{
				case disconnectReasonConnectionTimedOut			:	DisplayError(Properties.Resources.Err_ConnectionTimedOut);
																	break;
				case disconnectReasonLicensingFailed			:	DisplayError(Properties.Resources.Err_LicenseNegotiationFailed);
																	break;
				case disconnectReasonByServer					:	DisplayError(Properties.Resources.Err_ConnectionLost);
																	break;
				case disconnectReasonTimeoutOccurred			:	DisplayError(Properties.Resources.Err_TimeOut);
																	break;
				case disconnectReasonPasswordRequired			:	DisplayError(Properties.Resources.Err_NLAEnabled);
																	break;
				case SSL_ERR_ACCOUNT_DISABLED					:	DisplayError(Properties.Resources.Err_AccountDisabled);
																	break;
				case SSL_ERR_ACCOUNT_EXPIRED					:	DisplayError(Properties.Resources.Err_AccountExpired);
																	break;
				case SSL_ERR_ACCOUNT_LOCKED_OUT					:	DisplayError(Properties.Resources.Err_AccountLockedOut);
																	break;
				case SSL_ERR_ACCOUNT_RESTRICTION				:	DisplayError(Properties.Resources.Err_AccountRestricted);
																	break;
				case SSL_ERR_LOGON_FAILURE						:	DisplayError(Properties.Resources.Inf_InvalidCredentials);
																	ClearSaveInfo();
																	break;
				case SSL_ERR_NO_AUTHENTICATING_AUTHORITY		:	DisplayError(Properties.Resources.Err_NoAuthorityBeContacted);
																	break;
				case SSL_ERR_NO_SUCH_USER						:	DisplayError(Properties.Resources.Err_NoAccount);
																	break;
				case SSL_ERR_PASSWORD_EXPIRED					:	DisplayError(Properties.Resources.Err_PasswordIsExpired);
																	break;
				case SSL_ERR_PASSWORD_MUST_CHANGE				:	DisplayError(Properties.Resources.Err_PasswordMustBeChanged);
																	break;
				default											:	MainWindow.TheMainWindow.TalnerelMessage("[~*~] Default reason of disconnect. Reason #: " + e.discReason);
																	break;
			}

			// Every disconnect, listed or not, hides the window and shuts it down.
			Hide();
			ShutDownRemoteWindow("1. rdp_OnDisconnected");
		}

		private void ItemComputer_ComputerPortObtained(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				// The id in PropertyName is looked up again in the data source rather than using
				// m_CurrentComputer.
				ItemComputer computer				= MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(e.PropertyName);
				if (computer == null)
				{
					MainWindow.TheMainWindow.TalnerelMessage("[ItemComputer_ComputerPortObtained] Invalid computer.");
					return;
				}

				// The handler runs on the worker thread, so the ActiveX control is touched only
				// through the window's Dispatcher.
				Dispatcher.BeginInvoke(new Action(() => DoConnect(computer)));
			}
			catch (Exception x)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[?ItemComputer_ComputerPortObtained] " + x.Message);
			}
		}

		private void DoConnect(ItemComputer computer)
		{
			try
			{
				var advancedSettings = (IMsRdpClientAdvancedSettings) m_rdp.AdvancedSettings;
				// The connection uses the computer's AetherPort instead of the control's default
				// port.
				advancedSettings.RDPPort							= computer.AetherPort;
				m_rdp.Connect();	/* this starts connecting */
				ShowThisWindow();
				computer.IsConnecting								= false;
			}
			catch(Exception x)
			{
				GiveFailureMessage("(No connection)");
				// Any exception from setting the port or connecting closes the waiting window,
				// reports failure and clears IsConnecting.
				computer.IsConnecting								= false;
				MainWindow.TheMainWindow.TalnerelMessage("[?DoConnect] Rdp cnx failure: " + x.Message);
			}
		}

		private void ObtainAetherPortThreaded(ItemComputer computer)
		{
			try
			{
				// A background thread does not keep the process alive; the computer is passed as
				// the Start argument.
				new Thread(ObtainAetherPort) {IsBackground = true, Priority = ThreadPriority.Normal}.Start(computer);
			}
			catch{}
		}

		private void ObtainAetherPort(object computerObj)
		{
			// Runs on the worker thread. Success raises the event, and failure marshals the
			// message to the UI thread while IsConnecting is reset here.
			var computer = computerObj as ItemComputer;
			
			if (MainWindow.TheMainWindow.TheAetherControlComponent.GetAetherRdpPort(computer))
			{
				OnComputerPortObtained(computer.Id);
			}
			else
			{
				Dispatcher.BeginInvoke(new Action(() =>GiveFailureMessage(Properties.Resources.Lbl_NoPort)));
				computer.IsConnecting = false;
			}
		}

		private void GiveFailureMessage(string briefMsg)
		{
			// The waiting window is closed before the failure is reported.
			m_Waiting.Close();
			Utils.RemoteConnectionFailure(m_CurrentComputer.TitleClean, "Rdp", briefMsg);
		}

		/// <summary>
		/// Triggered when RDP window is close.
		/// </summary>
		private void TheRemoteWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				// Routes a plain window close through the same shutdown path as disconnect and
				// confirmed close.
				ShutDownRemoteWindow("3. TheRemoteWindow_Closed");
				MainWindow.TheMainWindow.TalnerelMessage("[TheRemoteWindow_Closed] Removing from list - " + m_CurrentComputer.Id + ": " + m_CurrentComputer.Title);
			}
			catch (Exception x)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[?TheRemoteWindow_Closed] " + x.Message);
			}
		}
	}
}
