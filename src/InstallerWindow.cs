using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelreNor.Installer {
// The online installer's start: its window, or with /S no window and the result as exit code.
internal sealed class InstallerWindow : Form {
	private readonly InstallerCore core;
	private readonly Dictionary<string, string> text;
	private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
	private readonly Label phase = new Label(), folder = new Label(), error = new Label();
	private readonly ProgressBar progress = new ProgressBar();
	private readonly Button change = new Button(), install = new Button(), cancel = new Button(), quit = new Button(), launch = new Button();
	private readonly LinkLabel fullInstaller = new LinkLabel();
	private TaskCompletionSource<bool> folderChoice;
	private Task installing;

	[STAThread]
	internal static int Main(string[] args) {
		InstallerArguments arguments = InstallerArguments.Parse(args);
		InstallerCore core = new InstallerCore(InstallerConfiguration.Load(), arguments);
		if (arguments.Silent) {
			try {
				core.Install(CancellationToken.None).GetAwaiter().GetResult();
				return 0;
			} catch (InstallerException failure) {
				return failure.Code;
			} catch (Exception) {
				return 1603;
			}
		}
		Application.EnableVisualStyles();
		Application.Run(new InstallerWindow(core));
		return 0;
	}

	public InstallerWindow(InstallerCore core) {
		this.core = core;
		text = core.Configuration.strings[InstallerLocalization.ResolveLanguage(InstallerLocalization.PreferredLanguages(), core.Configuration.strings.Keys)];
		Text = text["title"];
		ClientSize = new Size(440, 300);
		FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
		foreach (Label label in new Label[] { phase, folder, error, fullInstaller }) { label.AutoSize = true; label.MaximumSize = new Size(410, 0); }
		progress.Width = 410;
		folder.Text = text["folder"] + "\n" + core.InstallDirectory();
		error.Visible = fullInstaller.Visible = false;
		fullInstaller.Text = text["fullInstaller"];
		change.Text = text["change"];
		install.Text = text["install"];
		cancel.Text = text["cancel"];
		quit.Text = text["quit"];
		launch.Text = text["launch"];
		foreach (Button button in new Button[] { change, install, cancel, quit, launch }) button.AutoSize = true;
		layout.Controls.AddRange(new Control[] { phase, progress, folder, change, install, quit, launch, cancel, error, fullInstaller });
		Controls.Add(layout);
		change.Click += delegate {
			using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				core.Arguments.Directory = dialog.SelectedPath;
				folder.Text = text["folder"] + "\n" + core.InstallDirectory();
			}
		};
		install.Click += delegate { folderChoice.TrySetResult(true); ShowState(); };
		cancel.Click += delegate { if (installing.IsCompleted) Close(); else cancellation.Cancel(); };
		quit.Click += delegate { core.RequestApplicationQuit(); };
		launch.Click += async delegate {
			launch.Enabled = false;
			try {
				await core.Launch();
				Close();
			} catch (Exception failure) {
				Fail(failure);
			}
		};
		fullInstaller.LinkClicked += delegate { Process.Start(core.FullInstallerUrl()); };
		core.Changed += delegate { if (IsHandleCreated) BeginInvoke((Action)ShowState); };
		ShowState();
	}

	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		installing = Run();
	}

	private async Task Run() {
		try {
			// After verification the install waits for the folder choice: the Install button.
			await core.Install(cancellation.Token, () => {
				folderChoice = new TaskCompletionSource<bool>();
				cancellation.Token.Register(() => folderChoice.TrySetCanceled());
				core.Report("ready", core.Percent);
				return folderChoice.Task;
			});
			core.Report("complete", 100);
		} catch (Exception failure) {
			if (cancellation.IsCancellationRequested) Close();
			else Fail(failure);
		}
	}

	private void ShowState() {
		phase.Text = text[core.Phase];
		progress.Value = core.Percent;
		bool choosing = folderChoice != null && !folderChoice.Task.IsCompleted;
		change.Enabled = folderChoice == null || choosing;
		install.Enabled = choosing;
		cancel.Enabled = !core.Committing;
		quit.Visible = core.Phase == "waitingForQuit";
		launch.Visible = core.Installed;
	}

	private void Fail(Exception failure) {
		error.Text = text["failed"] + "\n" + failure.Message + (failure.InnerException == null ? "" : "\n" + failure.InnerException.Message);
		error.Visible = fullInstaller.Visible = true;
		launch.Enabled = true;
		ShowState();
	}
}
}
