using System.Net.Http;
using System.Security;
using LanneVio.Abstractions;
using LanneVio.Ai;
using LanneVio.Converter;
using LanneVio.GitHub;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.Modules.Customizer;
using LanneVio.Modules.Validator;
using LanneVio.Platform;
using LanneVio.Importer;
using LanneVio.Persistence;
using LanneVio.Shared;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.ComponentModel.Design;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;

namespace LanneVio;

public partial class MainForm : Form
{
	private void installerLisensToolStripMenuItem_Click(
		object sender,
		EventArgs e)
	{
		if (!RequirePermission(AppPermission.InstallLicense))
		{
			return;
		}
		using OpenFileDialog dlg = new()
		{
			Title = Localizer.Get("Dialog_Title_OpenLicensefile"),
			Filter = Localizer.Get("OpenLicensefileFilter"),
			CheckFileExists = true
		};
		if (dlg.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		LicenseInstallResult installResult =
			_licenseManager.InstallPaidLicense(
				dlg.FileName);
		if (!installResult.Success)
		{
			MessageBox.Show(
				this,
				installResult.Error
					?? Localizer.Get(
						"Msg_UnknownError"),
				Localizer.Get(
					"MsgLicenseError"),
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
			return;
		}
		// The licence is reloaded before the audit entry and success message. If the reload fails,
		// its error is shown and neither is written.
		if (!ReloadLicenseFromStore())
		{
			return;
		}

		WriteLicenseInstallAuditEvent(
			dlg.FileName,
			installResult);
		MessageBox.Show(
			this,
			string.Format(
				Localizer.Get(
					"Msg_LicenseInstalledPath"),
				installResult.InstalledPath),
			Localizer.Get(
				"Msg_LicenseInstalled"),
			MessageBoxButtons.OK,
			MessageBoxIcon.Information);
	}

	private void WriteLicenseInstallAuditEvent(
		string sourcePath,
		LicenseInstallResult install)
	{
		// The installed path is preferred; the chosen source file is used when it is null or
		// blank.
		string effectivePath = !string.IsNullOrWhiteSpace(install.InstalledPath)
			? install.InstalledPath
			: sourcePath;
		TryWriteAuditEvent(
			"license_install_succeeded",
			"License",
			effectivePath,
			"Paid license file was installed and reloaded successfully.");
	}

	private LicenseLoadResult LoadLicenseFromStore() =>
		Program.LoadLicenseWithConfiguredCallHome(
			_licenseManager,
			_licenseTrialDays,
			_config,
			_logger);

	private bool ReloadLicenseFromStore()
	{
		LicenseLoadResult licenseLoad = LoadLicenseFromStore();
		if (!licenseLoad.Success)
		{
			ShowLicenseLoadError(licenseLoad);
			return false;
		}

		// A successful load without a context is treated as a broken invariant.
		_license = licenseLoad.Context
			?? throw new InvalidOperationException(
				Localizer.Get(
					"Error_LicenseContextMissing"));
		ApplyLicense(_license);
		return true;
	}

	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
		collapseToolStripMenuItem = new ToolStripMenuItem();
		removeToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem11 = new ToolStripSeparator();
		toolStripMenuItem9 = new ToolStripMenuItem();
		toolStripMenuItem2 = new ToolStripMenuItem();
		toolStripMenuItem3 = new ToolStripMenuItem();
		menuStrip1 = new MenuStrip();
		toolStripMenuItem1 = new ToolStripMenuItem();
		toolStripMenuItem4 = new ToolStripMenuItem();
		openToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem15 = new ToolStripSeparator();
		visINettleserToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem6 = new ToolStripMenuItem();
		settingsToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem8 = new ToolStripMenuItem();
		toolStripMenuItem10 = new ToolStripSeparator();
		visIViewerToolStripMenuItem = new ToolStripMenuItem();
		toolStripSeparator1 = new ToolStripSeparator();
		exitToolStripMenuItem = new ToolStripMenuItem();
		visToolStripMenuItem1 = new ToolStripMenuItem();
		viewerToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem13 = new ToolStripSeparator();
		validationToolStripMenuItem = new ToolStripMenuItem();
		hjelpToolStripMenuItem = new ToolStripMenuItem();
		usageToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem5 = new ToolStripSeparator();
		åpneHjemmesideToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem7 = new ToolStripSeparator();
		seEtterNyVersjonToolStripMenuItem = new ToolStripMenuItem();
		rapportereFeilToolStripMenuItem = new ToolStripMenuItem();
		toolStripMenuItem16 = new ToolStripSeparator();
		omToolStripMenuItem = new ToolStripMenuItem();
		lisensToolStripMenuItem = new ToolStripMenuItem();
		installerLisensToolStripMenuItem = new ToolStripMenuItem();
		statusStrip1 = new StatusStrip();
		GeneralStatusLabel = new ToolStripStatusLabel();
		toolTip1 = new ToolTip(components);
		tabControl1 = new TabControl();
		tabPage1 = new TabPage();
		tabPage2 = new TabPage();
		tabPage3 = new TabPage();
		tabPage4 = new TabPage();
		tabPage5 = new TabPage();
		toolStripMenuItem12 = new ToolStripSeparator();
		validationRunMenuItem = new ToolStripMenuItem();
		validationEditMenuItem = new ToolStripMenuItem();
		validationEditSelectedMenuItem = new ToolStripMenuItem();
		validationCopyMenuItem = new ToolStripMenuItem();
		validationSeparator2 = new ToolStripSeparator();
		validationSaveMenuItem = new ToolStripMenuItem();
		validationSaveAsMenuItem = new ToolStripMenuItem();
		menuStrip1.SuspendLayout();
		statusStrip1.SuspendLayout();
		tabControl1.SuspendLayout();
		SuspendLayout();
		// 
		// collapseToolStripMenuItem
		// 
		collapseToolStripMenuItem.Name = "collapseToolStripMenuItem";
		resources.ApplyResources(collapseToolStripMenuItem, "collapseToolStripMenuItem");
		// 
		// removeToolStripMenuItem
		// 
		removeToolStripMenuItem.Name = "removeToolStripMenuItem";
		resources.ApplyResources(removeToolStripMenuItem, "removeToolStripMenuItem");
		removeToolStripMenuItem.Click += removeToolStripMenuItem_Click;
		// 
		// toolStripMenuItem11
		// 
		toolStripMenuItem11.Name = "toolStripMenuItem11";
		resources.ApplyResources(toolStripMenuItem11, "toolStripMenuItem11");
		// 
		// toolStripMenuItem9
		// 
		toolStripMenuItem9.Name = "toolStripMenuItem9";
		resources.ApplyResources(toolStripMenuItem9, "toolStripMenuItem9");
		toolStripMenuItem9.Click += toolStripMenuItem9_Click;
		// 
		// toolStripMenuItem2
		// 
		toolStripMenuItem2.Name = "toolStripMenuItem2";
		resources.ApplyResources(toolStripMenuItem2, "toolStripMenuItem2");
		toolStripMenuItem2.Click += toolStripMenuItem2_Click;
		// 
		// toolStripMenuItem3
		// 
		toolStripMenuItem3.Name = "toolStripMenuItem3";
		resources.ApplyResources(toolStripMenuItem3, "toolStripMenuItem3");
		toolStripMenuItem3.Click += toolStripMenuItem3_Click;
		// 
		// menuStrip1
		// 
		menuStrip1.ImageScalingSize = new Size(20, 20);
		menuStrip1.Items.AddRange(new ToolStripItem[] { toolStripMenuItem1, visToolStripMenuItem1, validationToolStripMenuItem, hjelpToolStripMenuItem });
		resources.ApplyResources(menuStrip1, "menuStrip1");
		menuStrip1.Name = "menuStrip1";
		// 
		// toolStripMenuItem1
		// 
		toolStripMenuItem1.DropDownItems.AddRange(new ToolStripItem[] { toolStripMenuItem4, toolStripMenuItem6, toolStripSeparator1, exitToolStripMenuItem });
		toolStripMenuItem1.Name = "toolStripMenuItem1";
		resources.ApplyResources(toolStripMenuItem1, "toolStripMenuItem1");
		// 
		// toolStripMenuItem4
		// 
		toolStripMenuItem4.DropDownItems.AddRange(new ToolStripItem[] { openToolStripMenuItem, toolStripMenuItem15, visINettleserToolStripMenuItem });
		toolStripMenuItem4.Name = "toolStripMenuItem4";
		resources.ApplyResources(toolStripMenuItem4, "toolStripMenuItem4");
		// 
		// openToolStripMenuItem
		// 
		openToolStripMenuItem.Name = "openToolStripMenuItem";
		resources.ApplyResources(openToolStripMenuItem, "openToolStripMenuItem");
		openToolStripMenuItem.Click += openToolStripMenuItem_Click;
		// 
		// toolStripMenuItem15
		// 
		toolStripMenuItem15.Name = "toolStripMenuItem15";
		resources.ApplyResources(toolStripMenuItem15, "toolStripMenuItem15");
		// 
		// visINettleserToolStripMenuItem
		// 
		resources.ApplyResources(visINettleserToolStripMenuItem, "visINettleserToolStripMenuItem");
		visINettleserToolStripMenuItem.Name = "visINettleserToolStripMenuItem";
		visINettleserToolStripMenuItem.Click += visINettleserToolStripMenuItem_Click;
		// 
		// toolStripMenuItem6
		// 
		toolStripMenuItem6.DropDownItems.AddRange(new ToolStripItem[] { toolStripMenuItem8, toolStripMenuItem10, visIViewerToolStripMenuItem });
		toolStripMenuItem6.Name = "toolStripMenuItem6";
		resources.ApplyResources(toolStripMenuItem6, "toolStripMenuItem6");
		// 
		// settingsToolStripMenuItem
		// 
		settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
		settingsToolStripMenuItem.Size = new Size(32, 19);
		settingsToolStripMenuItem.Text = "";
		settingsToolStripMenuItem.Click += settingsToolStripMenuItem_Click;
		// 
		// toolStripMenuItem8
		// 
		toolStripMenuItem8.Name = "toolStripMenuItem8";
		resources.ApplyResources(toolStripMenuItem8, "toolStripMenuItem8");
		toolStripMenuItem8.Click += toolStripMenuItem8_Click;
		// 
		// toolStripMenuItem10
		// 
		toolStripMenuItem10.Name = "toolStripMenuItem10";
		resources.ApplyResources(toolStripMenuItem10, "toolStripMenuItem10");
		// 
		// visIViewerToolStripMenuItem
		// 
		visIViewerToolStripMenuItem.Name = "visIViewerToolStripMenuItem";
		resources.ApplyResources(visIViewerToolStripMenuItem, "visIViewerToolStripMenuItem");
		visIViewerToolStripMenuItem.Click += visIViewerToolStripMenuItem_Click;
		// 
		// toolStripSeparator1
		// 
		toolStripSeparator1.Name = "toolStripSeparator1";
		resources.ApplyResources(toolStripSeparator1, "toolStripSeparator1");
		// 
		// exitToolStripMenuItem
		// 
		exitToolStripMenuItem.Name = "exitToolStripMenuItem";
		resources.ApplyResources(exitToolStripMenuItem, "exitToolStripMenuItem");
		exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
		// 
		// visToolStripMenuItem1
		// 
		visToolStripMenuItem1.DropDownItems.AddRange(new ToolStripItem[] { viewerToolStripMenuItem, toolStripMenuItem13, settingsToolStripMenuItem });
		visToolStripMenuItem1.Name = "visToolStripMenuItem1";
		resources.ApplyResources(visToolStripMenuItem1, "visToolStripMenuItem1");
		// 
		// viewerToolStripMenuItem
		// 
		viewerToolStripMenuItem.Name = "viewerToolStripMenuItem";
		resources.ApplyResources(viewerToolStripMenuItem, "viewerToolStripMenuItem");
		viewerToolStripMenuItem.Click += viewerToolStripMenuItem_Click;
		// 
		// toolStripMenuItem13
		// 
		toolStripMenuItem13.Name = "toolStripMenuItem13";
		toolStripMenuItem13.Size = new Size(6, 6);
		// 
		// validationToolStripMenuItem
		// 
		validationToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { validationRunMenuItem, validationEditMenuItem, validationEditSelectedMenuItem, validationCopyMenuItem, validationSeparator2, validationSaveMenuItem, validationSaveAsMenuItem });
		validationToolStripMenuItem.Name = "validationToolStripMenuItem";
		validationToolStripMenuItem.Text = "Validation";
		validationToolStripMenuItem.Visible = false;
		// 
		// validationRunMenuItem
		// 
		validationRunMenuItem.Name = "validationRunMenuItem";
		validationRunMenuItem.Text = "Validate";
		validationRunMenuItem.Click += validationRunMenuItem_Click;
		// 
		// validationEditMenuItem
		// 
		validationEditMenuItem.Name = "validationEditMenuItem";
		validationEditMenuItem.Text = "Edit JSON";
		validationEditMenuItem.Click += validationEditMenuItem_Click;
		// 
		// validationEditSelectedMenuItem
		// 
		validationEditSelectedMenuItem.Name = "validationEditSelectedMenuItem";
		validationEditSelectedMenuItem.Text = "Edit selected";
		validationEditSelectedMenuItem.Click += validationEditSelectedMenuItem_Click;
		// 
		// validationCopyMenuItem
		// 
		validationCopyMenuItem.Name = "validationCopyMenuItem";
		validationCopyMenuItem.Text = "Copy";
		validationCopyMenuItem.Click += validationCopyMenuItem_Click;
		// 
		// validationSeparator2
		// 
		validationSeparator2.Name = "validationSeparator2";
		// 
		// validationSaveMenuItem
		// 
		validationSaveMenuItem.Name = "validationSaveMenuItem";
		validationSaveMenuItem.Text = "Save";
		validationSaveMenuItem.Enabled = false;
		validationSaveMenuItem.Click += validationSaveMenuItem_Click;
		// 
		// validationSaveAsMenuItem
		// 
		validationSaveAsMenuItem.Name = "validationSaveAsMenuItem";
		validationSaveAsMenuItem.Text = "Save as";
		validationSaveAsMenuItem.Enabled = false;
		validationSaveAsMenuItem.Click += validationSaveAsMenuItem_Click;
		// 
		// hjelpToolStripMenuItem
		// 
		hjelpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { usageToolStripMenuItem, toolStripMenuItem5, åpneHjemmesideToolStripMenuItem, toolStripMenuItem7, seEtterNyVersjonToolStripMenuItem, rapportereFeilToolStripMenuItem, toolStripMenuItem16, omToolStripMenuItem, toolStripMenuItem12, lisensToolStripMenuItem });
		hjelpToolStripMenuItem.Name = "hjelpToolStripMenuItem";
		resources.ApplyResources(hjelpToolStripMenuItem, "hjelpToolStripMenuItem");
		// 
		// usageToolStripMenuItem
		// 
		usageToolStripMenuItem.Name = "usageToolStripMenuItem";
		resources.ApplyResources(usageToolStripMenuItem, "usageToolStripMenuItem");
		usageToolStripMenuItem.Click += usageToolStripMenuItem_Click;
		// 
		// toolStripMenuItem5
		// 
		toolStripMenuItem5.Name = "toolStripMenuItem5";
		resources.ApplyResources(toolStripMenuItem5, "toolStripMenuItem5");
		// 
		// åpneHjemmesideToolStripMenuItem
		// 
		åpneHjemmesideToolStripMenuItem.Name = "åpneHjemmesideToolStripMenuItem";
		resources.ApplyResources(åpneHjemmesideToolStripMenuItem, "åpneHjemmesideToolStripMenuItem");
		åpneHjemmesideToolStripMenuItem.Click += åpneHjemmesideToolStripMenuItem_Click;
		// 
		// toolStripMenuItem7
		// 
		toolStripMenuItem7.Name = "toolStripMenuItem7";
		resources.ApplyResources(toolStripMenuItem7, "toolStripMenuItem7");
		// 
		// seEtterNyVersjonToolStripMenuItem
		// 
		seEtterNyVersjonToolStripMenuItem.Name = "seEtterNyVersjonToolStripMenuItem";
		resources.ApplyResources(seEtterNyVersjonToolStripMenuItem, "seEtterNyVersjonToolStripMenuItem");
		seEtterNyVersjonToolStripMenuItem.Click += seEtterNyVersjonToolStripMenuItem_Click;
		// 
		// rapportereFeilToolStripMenuItem
		// 
		rapportereFeilToolStripMenuItem.Name = "rapportereFeilToolStripMenuItem";
		resources.ApplyResources(rapportereFeilToolStripMenuItem, "rapportereFeilToolStripMenuItem");
		rapportereFeilToolStripMenuItem.Click += rapportereFeilToolStripMenuItem_Click;
		// 
		// toolStripMenuItem16
		// 
		toolStripMenuItem16.Name = "toolStripMenuItem16";
		resources.ApplyResources(toolStripMenuItem16, "toolStripMenuItem16");
		// 
		// omToolStripMenuItem
		// 
		omToolStripMenuItem.Name = "omToolStripMenuItem";
		resources.ApplyResources(omToolStripMenuItem, "omToolStripMenuItem");
		omToolStripMenuItem.Click += omToolStripMenuItem_Click;
		// 
		// lisensToolStripMenuItem
		// 
		lisensToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { installerLisensToolStripMenuItem });
		lisensToolStripMenuItem.Name = "lisensToolStripMenuItem";
		resources.ApplyResources(lisensToolStripMenuItem, "lisensToolStripMenuItem");
		// 
		// installerLisensToolStripMenuItem
		// 
		installerLisensToolStripMenuItem.Name = "installerLisensToolStripMenuItem";
		resources.ApplyResources(installerLisensToolStripMenuItem, "installerLisensToolStripMenuItem");
		installerLisensToolStripMenuItem.Click += installerLisensToolStripMenuItem_Click;
		// 
		// statusStrip1
		// 
		statusStrip1.ImageScalingSize = new Size(20, 20);
		statusStrip1.Items.AddRange(new ToolStripItem[] { GeneralStatusLabel });
		resources.ApplyResources(statusStrip1, "statusStrip1");
		statusStrip1.Name = "statusStrip1";
		// 
		// GeneralStatusLabel
		// 
		GeneralStatusLabel.BorderSides = ToolStripStatusLabelBorderSides.All;
		GeneralStatusLabel.DisplayStyle = ToolStripItemDisplayStyle.Text;
		GeneralStatusLabel.Name = "GeneralStatusLabel";
		resources.ApplyResources(GeneralStatusLabel, "GeneralStatusLabel");
		GeneralStatusLabel.Spring = true;
		// 
		// tabControl1
		// 
		tabControl1.Controls.Add(tabPage1);
		tabControl1.Controls.Add(tabPage2);
		tabControl1.Controls.Add(tabPage3);
		tabControl1.Controls.Add(tabPage4);
		tabControl1.Controls.Add(tabPage5);
		resources.ApplyResources(tabControl1, "tabControl1");
		tabControl1.Name = "tabControl1";
		tabControl1.SelectedIndex = 0;
		// 
		// tabPage1
		// 
		resources.ApplyResources(tabPage1, "tabPage1");
		tabPage1.Name = "tabPage1";
		tabPage1.UseVisualStyleBackColor = true;
		// 
		// tabPage2
		// 
		resources.ApplyResources(tabPage2, "tabPage2");
		tabPage2.Name = "tabPage2";
		tabPage2.UseVisualStyleBackColor = true;
		// 
		// tabPage3
		// 
		resources.ApplyResources(tabPage3, "tabPage3");
		tabPage3.Name = "tabPage3";
		tabPage3.UseVisualStyleBackColor = true;
		// 
		// tabPage4
		// 
		resources.ApplyResources(tabPage4, "tabPage4");
		tabPage4.Name = "tabPage4";
		tabPage4.UseVisualStyleBackColor = true;
		// 
		// tabPage5
		// 
		resources.ApplyResources(tabPage5, "tabPage5");
		tabPage5.Name = "tabPage5";
		tabPage5.UseVisualStyleBackColor = true;
		// 
		// toolStripMenuItem12
		// 
		toolStripMenuItem12.Name = "toolStripMenuItem12";
		resources.ApplyResources(toolStripMenuItem12, "toolStripMenuItem12");
		// 
		// MainForm
		// 
		resources.ApplyResources(this, "$this");
		AutoScaleMode = AutoScaleMode.Font;
		Controls.Add(tabControl1);
		Controls.Add(statusStrip1);
		Controls.Add(menuStrip1);
		MainMenuStrip = menuStrip1;
		Name = "MainForm";
		FormClosing += MainForm_FormClosing;
		Load += MainForm_Load;
		menuStrip1.ResumeLayout(false);
		menuStrip1.PerformLayout();
		statusStrip1.ResumeLayout(false);
		statusStrip1.PerformLayout();
		tabControl1.ResumeLayout(false);
		ResumeLayout(false);
		PerformLayout();

	}

	internal async Task RunFileOperationAsync(
		Func<CancellationToken, Task> operation)
	{
		// Only one file operation runs at a time. A second call while one is running, or after the
		// form is disposed, returns without running its operation.
		if (_fileOperationCancellation != null
			|| IsDisposed
			|| Disposing)
		{
			return;
		}

		using CancellationTokenSource cancellation = new();
		_fileOperationCancellation = cancellation;
		(Control Control, bool Enabled)[] controls = Controls.Cast<Control>()
			.Select(control => (
				control,
				control.Enabled))
			.ToArray();
		try
		{
			foreach ((Control control, _) in controls)
			{
				control.Enabled = false;
			}
			await operation(cancellation.Token);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is not treated as an error; the finally block still clears the slot and
			// restores the controls.
			return;
		}
		finally
		{
			_fileOperationCancellation = null;
			if (!IsDisposed && !Disposing)
			{
				foreach ((
					Control control,
					bool enabled) in controls)
				{
					if (!control.IsDisposed)
					{
						control.Enabled = enabled;
					}
				}
				// Role rules are applied again after the restore, because the saved states alone
				// could re-enable controls the current role should not use.
				ApplyRoleBasedAccessState();
			}
		}
	}

	private static string ConvertTreeViewChildrenForFile(
		TreeView treeView)
	{
		return TreeViewHelper.ConvertTreeViewToJson(treeView);
	}

	private static ExportKind DetectExportKindFromFilter(
		string filter)
	{
		if (filter.StartsWith(
			"Teamtailor",
			StringComparison.OrdinalIgnoreCase))
		{
			return ExportKind.Teamtailor;
		}
		return ExportKind.JsonResume;
	}

	private string BuildFilterString(
		string capability)
	{
		IReadOnlyList<ModuleFormatInfo> licensedFormats = GetLicensedFormats(capability);
		if (licensedFormats.Count > 0)
		{
			List<string> filters = new(licensedFormats.Count);
			foreach (ModuleFormatInfo format in licensedFormats)
			{
				string filter = GetLocalizedImportFilter(format.Format, capability);
				if (!string.IsNullOrWhiteSpace(filter))
				{
					filters.Add(filter);
				}
			}

			// Formats with a blank filter are skipped, and two usable formats give "A|B". With
			// none usable, the fallback filter is used.
			if (filters.Count > 0)
			{
				return string.Join("|", filters);
			}
		}

		return BuildFallbackFilterString(capability);
	}

	private string BuildFilterStringOpenFile()
	{
		return BuildFilterString("import");
	}

	private string BuildFilterStringSaveFile()
	{
		return BuildFilterString("export");
	}

	/// <summary>
	/// The built-in filters when modules.json lists no usable format. The import order matches
	/// Import.DetectFormat: 1 JSON, 2 Europass XML, 3 PDF, 4 Word, 5 LinkedIn ZIP.
	/// </summary>
	private static string BuildFallbackFilterString(
		string capability)
	{
		if (string.Equals(capability, "import", StringComparison.OrdinalIgnoreCase))
		{
			return string.Join(
				"|",
				ConstantStrings.constJsonResumeFilter,
				ConstantStrings.constEuropassCVFilter,
				Localizer.Get("Import_Filter_PdfResume"),
				Localizer.Get("Import_Filter_WordResume"),
				ConstantStrings.constLinkedinCVFilter);
		}

		return string.Join("|", ConstantStrings.constJsonResumeFilter, ConstantStrings.constTeamtailorFilter);
	}

	/// <summary>The formats of modules.json with this capability whose module the licence includes.</summary>
	private IReadOnlyList<ModuleFormatInfo> GetLicensedFormats(
		string capability)
	{
		return _moduleCatalog.GetFormats(capability)
			.Where(format => IsModuleLicensed(format.Module))
			.ToList();
	}

	/// <summary>The licensed format behind a 1-based dialog filter index, or null for a fallback filter.</summary>
	private ModuleFormatInfo? TryGetSelectedFormat(
		string capability,
		int filterIndex)
	{
		IReadOnlyList<ModuleFormatInfo> formats = GetLicensedFormats(capability);
		return filterIndex >= 1 && filterIndex <= formats.Count ? formats[filterIndex - 1] : null;
	}

	/// <summary>
	/// A module whose id names a licence module (EnumAppModules) needs that module in the licence;
	/// the other modules are part of every licence.
	/// </summary>
	private bool IsModuleLicensed(
		ModuleDescriptor module)
	{
		if (!Enum.TryParse(module.Id, ignoreCase: false, out EnumAppModules licenseModule)
			|| licenseModule == EnumAppModules.None)
		{
			return true;
		}

		return _license?.IsModuleIncluded(licenseModule.ToString()) == true;
	}

	private static string GetLocalizedImportFilter(
		ModuleFormatDescriptor format,
		string capability)
	{
		if (string.Equals(
			capability,
			"import",
			StringComparison.OrdinalIgnoreCase))
		{
			// Localized PDF and Word filters apply only to import; other capabilities use the
			// format's own filter.
			if (string.Equals(format.Id, "pdf-resume", StringComparison.OrdinalIgnoreCase))
			{
				return Localizer.Get("Import_Filter_PdfResume");
			}

			if (string.Equals(format.Id, "word-resume", StringComparison.OrdinalIgnoreCase))
			{
				return Localizer.Get("Import_Filter_WordResume");
			}
		}

		if (!string.IsNullOrWhiteSpace(format.Filter))
		{
			return format.Filter;
		}

		return ModuleCatalog.BuildFilter(format);
	}
}
