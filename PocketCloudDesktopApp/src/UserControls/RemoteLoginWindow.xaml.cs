/*
 * Shows a dialog that collects a username, password and optional domain for one ItemComputer, and
 * pre-fills them when the computer has SaveLoginInfo set. The Loaded handler fills the controls
 * and only then wires the change handlers, so the OK button stays enabled only while IsGoodToOK
 * accepts the current name and password. Confirming by the button or by Return in either field
 * writes the trimmed values back to the computer. It then asks the main window to serialize
 * computer settings and closes with DialogResult true; Cancel and the close button set it to
 * false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.Properties;

namespace PocketCloudDesktopApp.UserControls
{
	public partial class RemoteLoginWindow
	{
		private ItemComputer m_CurrComputer;
		
		public ItemComputer CurrentComputer
		{
			get { return m_CurrComputer; }
			set { m_CurrComputer = value; }
		}

		public RemoteLoginWindow(ItemComputer computer)
		{
			InitializeComponent();

			m_CurrComputer = computer;
			Loaded += RemoteLoginWindow_Loaded;
			// A press anywhere on the window starts a drag; the DragMove wrapper below swallows
			// the exception WPF throws when the left button is not the one held down.
			MouseDown += (sender, e) => DragMove();
		}
		
		public new void DragMove()
		{
			try { base.DragMove(); } catch { }
		}

		private void RemoteLoginWindow_Loaded(object sender, RoutedEventArgs e)
		{
			MySignInLabel.Text = Properties.Resources.Lbl_LoginInfo;
			// Runs after the XAML controls exist; m_CurrComputer must already be set by the
			// constructor.
			MyComputerName.Text = m_CurrComputer.TitleClean;
				
			PopulateUIControls();
		}

		private void PopulateUIControls()
		{
			if (m_CurrComputer.SaveLoginInfo)
			{
				MyUsername.Text					= m_CurrComputer.UserName;
				MyPassword.Password				= m_CurrComputer.Password;
				MyDomainName.Text = m_CurrComputer.DomainName;
			}

			// The domain checkbox and field state follow the text actually in the box, so a
			// computer without saved info shows the domain as unchecked and disabled.
			MyRememberName.IsChecked			= m_CurrComputer.SaveLoginInfo;
			string	user				= MyUsername.Text;
			string	pass				= MyPassword.Password;
			MyOk.IsEnabled					= IsGoodToOK(user, pass);

			MyPartofDomain.IsChecked = !string.IsNullOrEmpty(MyDomainName.Text);
			MyDomainName.IsEnabled = !string.IsNullOrEmpty(MyDomainName.Text);

			// These are subscribed after the fields are filled, so filling them does not run the
			// handlers. Password edits re-run the OK check too.
			MyUsername.TextChanged			+= MyUsername_TextChanged;
			MyPassword.PasswordChanged		+= (sender, e) => MyOk.IsEnabled = IsGoodToOK(MyUsername.Text, MyPassword.Password);
		}
		
		private void MyOk_Click(object sender, RoutedEventArgs e)
		{
			HandleOK();
		}

		private void HandleOK()
		{
			// Values are trimmed before storing, e.g. " bob " is saved as "bob".
			m_CurrComputer.UserName			= MyUsername.Text.Trim();
			m_CurrComputer.Password			= MyPassword.Password.Trim();

			if (MyPartofDomain.IsChecked !=null && (bool)MyPartofDomain.IsChecked)
			{
				m_CurrComputer.DomainName = MyDomainName.Text.Trim();
			}
			else
			{
				// An unchecked domain box clears the stored domain even if text remains in the
				// field.
				m_CurrComputer.DomainName = "";
			}

			m_CurrComputer.SaveLoginInfo	= (bool)MyRememberName.IsChecked;
			// Settings are serialized before closing, so the saved file reflects the values just
			// entered.
			MainWindow.TheMainWindow.RunComputerSettingsSerializer();
			DialogResult					= true;
			Close();
		}

		private void MyCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void CloseSettings_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Accepts a non-empty name shorter than 64 characters with a password shorter than 64; an
		/// empty password passes. A 63-character name passes, a 64-character one fails.
		/// </summary>
		private bool IsGoodToOK(string user, string pass)
		{
			if (!string.IsNullOrEmpty(user) && user.Length < 64 && pass.Length < 64)
			{
				return true;
			}

			return false;
		}

		private void MyUsername_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			try
			{
				string user						= MyUsername.Text;
				string pass						= MyPassword.Password;

				MyOk.IsEnabled					= IsGoodToOK(user, pass);
			}
			catch (System.Exception x)
			{
				MainWindow.TheMainWindow.TalnerelMessage("[?MyUsername_TextChanged] " + x.Message);
			}
		}

		private void MyUsername_KeyUp(object sender, KeyEventArgs e)
		{
			try
			{
				// Return confirms only under the same rule that enables the OK button; Escape
				// closes without setting DialogResult.
				if (e.Key == Key.Return && MyOk.IsEnabled) HandleOK();
				if (e.Key == Key.Escape) Close();
			}
			catch { }
		}

		private void MyPassword_KeyUp(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return && MyOk.IsEnabled) HandleOK();
				if (e.Key == Key.Escape) Close();
			}
			catch { }
		}

		private void MyPartofDomain_Click(object sender, RoutedEventArgs e)
		{
			// Keeps the domain field editable only while the domain checkbox is checked.
			MyDomainName.IsEnabled = (bool) MyPartofDomain.IsChecked;
		}
	}
}
