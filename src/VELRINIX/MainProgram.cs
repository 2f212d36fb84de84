/*
 * Runs the app's single screen, a MainLayout view, and builds every dialog and the options menu
 * around it. OnCreateDialog turns a dialog id from MainLayout into a call to one Create method,
 * which fills a shared AlertDialog.Builder; button and list handlers send the user's choice back
 * to _view. Menu selections go to the matching On... handler on _view, and the Caller and Server
 * titles are marked when that role is active. Lifecycle calls are forwarded to _view, and the
 * layout's SetTitle event updates the activity title.
 */
using System.IO;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.Webkit;

namespace VELRINIX
{
    [Activity(Label = "VELRINIX: Fleet Battle School", MainLauncher = true, Icon = "@drawable/Icon", ConfigurationChanges = ConfigChanges.Orientation)]
    class MainProgram : Activity
    {
		/// <summary>
		/// Item ids given to menu.Add and matched again in OnOptionsItemSelected and
		/// OnPrepareOptionsMenu; they must stay distinct.
		/// </summary>
		const int XLoadItem = 1;
		const int XAirOperationItem = 2;
		const int XAdvanceItem = 3;
		const int XVictoryItem = 4;
		const int XCallerItem = 5;
		const int XHelpItem = 6;
		const int XServerItem = 7;

		/// <summary>
		/// Created in OnCreate; every dialog builder and menu handler uses it, so none can run
		/// before OnCreate.
		/// </summary>
		MainLayout _view;

		void CreateBriefingDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Scenario Briefing");
			builder.SetMessage(_view.Briefing());
		}

		void CreateSeaMissionDialog(AlertDialog.Builder builder)
		{
			new SeaMissionDialog(this, _view).Create(builder);
		}

		void CreateAirMissionDialog(AlertDialog.Builder builder)
		{
			new AirMissionDialog(this, _view).Create(builder);
		}

		/// <summary>
		/// The text box starts with the current server name; OK stores the edited text and Cancel
		/// drops it.
		/// </summary>
		void CreateServerDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Server Dialog");
			builder.SetMessage("Enter hostname or address of server");
			EditText input = new EditText(this);
			input.SetSingleLine();
			input.Text = _view.ServerName;
			builder.SetView(input);
			builder.SetPositiveButton("OK", delegate
			{
				_view.SetServerName(input.Text);
			});
			builder.SetNegativeButton("Cancel", delegate
			{
			});
		}

		void CreatePlayerDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Player Dialog");
			builder.SetMessage("Enter your player name");
			EditText input = new EditText(this);
			input.SetSingleLine();
			input.Text = _view.PlayerName;
			builder.SetView(input);
			builder.SetPositiveButton("OK", delegate
			{
				_view.SetPlayerName(input.Text);
			});
		}

		void CreateModeDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Mode Dialog");
			builder.SetMessage("Select play mode");
			// Positive selects local play and negative selects network; closing the dialog any
			// other way calls neither.
			builder.SetPositiveButton("Local", delegate
			{
				_view.LocalMode();
			});
			builder.SetNegativeButton("Network", delegate
			{
				_view.NetworkMode();
			});
		}

		void CreateSideDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Player Side Dialog");
			builder.SetMessage("Select player side");
			// Button ids are set to 0 and 1 so CheckedRadioButtonId can be passed directly as the
			// side; Side A starts checked, so OK sends 0 unless Side B was picked.
			RadioGroup group = new RadioGroup(this);
			group.Orientation = Orientation.Horizontal;
			RadioButton sideA = new RadioButton(this);
			sideA.Id = 0;
			sideA.Text = "Side A";
			group.AddView(sideA);
			group.Check(sideA.Id);
			RadioButton sideB = new RadioButton(this);
			sideB.Id = 1;
			sideB.Text = "Side B";
			group.AddView(sideB);
			builder.SetView(group);
			builder.SetPositiveButton("OK", delegate
			{
				_view.SetPlayerSide(group.CheckedRadioButtonId);
			});
		}

		void CreateFileLoadDialog(AlertDialog.Builder builder)
		{
			string[] files = _view.ScenarioList;
			int length = files.Length;
			string[] list = new string[length];
			// Each label is the second line of a scenario asset; an unreadable asset gets an empty
			// label so positions still match ScenarioList.
			for (int count = 0; count < length; count++)
			{
				TextReader reader = _view.AssetsFileRead(files[count]);
				if (reader == null)
				{
					list[count] = "";
					continue;
				}
				reader.ReadLine();
				list[count] = reader.ReadLine();
				reader.Close();
			}
			builder.SetTitle("New Scenario Selection");
			builder.SetIcon(Resource.Drawable.TB_New);
			builder.SetItems(list, FileLoadListClicked);
		}

		void FileLoadListClicked(object sender, DialogClickEventArgs args)
		{
			// Which is the row tapped, and LoadFile treats it as an index into ScenarioList.
			_view.LoadFile(args.Which);
		}

		void CreateAboutDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("About VELRINIX: Fleet Battle School");
			builder.SetMessage("Fleet Battle School, Android Version 2.0\nCopyright (c) 2016, Harbor Point Games\nsupport@harborpoint.example");
		}

		void CreateQuickDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Quick Reference");
			builder.SetMessage(
				"Main Chart:\n* Press, move, and swipe to scroll map." +
				"\n* Pinch/spread to zoom map." +
				"\n* Tap to select all units in a hex." +
				"\n* Long press, move, release to move selected units." +
				"\nInfo Area:\n* Press, move, and swipe to scroll area." +
				"\n* Pinch/spread to zoom area." +
				"\n* Tap to toggle unit selection." +
				"\n* Long press to see alternative information." +
				"\n\n");
		}

		void CreateStartedDialog(AlertDialog.Builder builder)
		{
			// Any exception while making the WebView or loading the page is ignored, leaving a
			// dialog with only a title.
			try
			{
				builder.SetTitle("Getting Started");
				WebView web = new WebView(this);
				web.LoadUrl("file:///android_asset/Hlp/started.html");
				builder.SetView(web);
			}
			catch { }
		}

		void CreateAirOperationDialog(AlertDialog.Builder builder)
		{
			new AirOperationDialog(this, _view).Create(builder);
		}

		void CreatePackageDialog(AlertDialog.Builder builder)
		{
			new PackageDialog(this, _view).Create(builder);
		}

		void CreateVictoryDialog(AlertDialog.Builder builder)
		{
			builder.SetTitle("Victory Dialog");
			builder.SetMessage(_view.Victory());
		}

		void CreateHelpDialog(AlertDialog.Builder builder)
		{
			// The order matters: HelpSel receives the position of the tapped entry.
			string[] helps = new string[]
				{"Quick Reference", "Scenario Briefing", "Getting Started", "User Manual", "Fleet Battle School Page", "About"};
			builder.SetTitle("Available Help");
			builder.SetIcon(Resource.Drawable.TB_Help);
			builder.SetItems(helps, HelpListClicked);
		}

		void HelpListClicked(object sender, DialogClickEventArgs args)
		{
			_view.HelpSel(args.Which);
		}

		protected override void OnCreate(Bundle bundle)
		{
			System.Console.WriteLine("OnCreate");
			base.OnCreate(bundle);
			_view = new MainLayout(this);
			SetContentView(_view);
			// Lets the layout change the activity title.
			_view.SetTitle += SetTitle;
		}

		protected override void OnDestroy()
		{
			System.Console.WriteLine("OnDestroy");
			_view.Destroy();
			if (_view != null) _view.Dispose();
			base.OnDestroy();
		}

		protected override void OnPause()
		{
			base.OnPause();
			_view.Pause();
		}

		protected override void OnResume()
		{
			base.OnResume();
			_view.Resume();
		}

		protected override Dialog OnCreateDialog(int idx)
		{
			// An unknown id gets an empty builder and so a blank dialog.
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			switch (idx)
			{
				case MainLayout.XServerDialog:
					CreateServerDialog(builder);
					break;
				case MainLayout.XModeDialog:
					CreateModeDialog(builder);
					break;
				case MainLayout.XPlayerDialog:
					CreatePlayerDialog(builder);
					break;
				case MainLayout.XSideDialog:
					CreateSideDialog(builder);
					break;
				case MainLayout.XFileLoadDialog:
					CreateFileLoadDialog(builder);
					break;
				case MainLayout.XAboutDialog:
					CreateAboutDialog(builder);
					break;
				case MainLayout.XQuickDialog:
					CreateQuickDialog(builder);
					break;
				case MainLayout.XStartedDialog:
					CreateStartedDialog(builder);
					break;
				case MainLayout.XSeaMissionDialog:
					CreateSeaMissionDialog(builder);
					break;
				case MainLayout.XAirMissionDialog:
					CreateAirMissionDialog(builder);
					break;
				case MainLayout.XBriefingDialog:
					CreateBriefingDialog(builder);
					break;
				case MainLayout.XVictoryDialog:
					CreateVictoryDialog(builder);
					break;
				case MainLayout.XAirOperationDialog:
					CreateAirOperationDialog(builder);
					break;
				case MainLayout.XPackageDialog:
					CreatePackageDialog(builder);
					break;
				case MainLayout.XHelpDialog:
					CreateHelpDialog(builder);
					break;
			}
			return builder.Create();
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			base.OnCreateOptionsMenu(menu);
			// All items share group 0 and order 0, so they are shown in the order added.
			menu.Add(0x00, XLoadItem, 0x00, "Load");
			menu.Add(0x00, XAirOperationItem, 0x00, "Air Operation");
			menu.Add(0x00, XAdvanceItem, 0x00, "Advance");
			menu.Add(0x00, XVictoryItem, 0x00, "Victory");
			menu.Add(0x00, XCallerItem, 0x00, "Caller");
			menu.Add(0x00, XServerItem, 0x00, "Server");
			menu.Add(0x00, XHelpItem, 0x00, "Help");
			return true;
		}

		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);
			// Recomputed each time the menu opens; "> " marks the role that is currently active.
			menu.FindItem(XCallerItem).SetTitle(_view.IsCaller() ? "> Caller" : "Caller");
			menu.FindItem(XServerItem).SetTitle(_view.IsServer() ? "> Server" : "Server");
			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// Returning false for unknown ids lets the framework handle them.
			base.OnOptionsItemSelected(item);
			switch (item.ItemId)
			{
				case XLoadItem:
					_view.OnLoad();
					return true;
				case XAdvanceItem:
					_view.OnAdvance();
					return true;
				case XCallerItem:
					_view.OnCaller();
					return true;
				case XVictoryItem:
					_view.OnVictory();
					return true;
				case XAirOperationItem:
					_view.OnAirOperation();
					return true;
				case XHelpItem:
					_view.OnHelp();
					return true;
				case XServerItem:
					_view.OnServer();
					return true;
			}
			return false;
		}

		public void SetTitle(string title)
		{
			Title = title;
		}
	}
}
