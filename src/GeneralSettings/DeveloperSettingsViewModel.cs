/*
 * Exposes developer options and saves each change as soon as it is made. The endpoint choice and
 * the start-up preference go to the project settings. A new renderer binaries path becomes a user
 * configuration, rooted at the first ancestor that holds the textures marker. Each setter calls
 * its handler only when SetProperty reports a change, so assigning the same value again writes
 * nothing.
 */
namespace Eltador.ViewModels.GeneralSettings;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Configuration;
using EltadorSettings;
using Execution;
using IO;
using Localization;
using RendererApi;

public class DeveloperSettingsViewModel : ObservableObject
{
	/// <summary>
	/// The first ancestor of the binaries path that contains this relative path is taken as the
	/// renderer root, and this relative path itself is saved as the textures directory.
	/// </summary>
	private static readonly string TexturesSubDir = Path.Combine("SystemData", "Textures");
	private static readonly string VulkanResourcesDir = Path.Combine("Resources", "vulkan");

	private readonly IProjectSettings _projectSettings;
	private readonly Endpoints.IWebServiceEndpoints _webServicesEndpoints;
	private readonly IApplicationDirectories _applicationDirectories;
	private readonly IEltadorConfigurationProvider _configurationProvider;
	private readonly IProcessProvider _processProvider;

	private PluginEndpointType _usedWebservicesEndpoints;
	private string _rendererBinariesPath;
	private bool _prioritizePreConfigDuringStartup;

	public IReadOnlyCollection<PluginEndpointType> PluginEndpointTypes { get; } = Enum.GetValues<PluginEndpointType>();

	public DeveloperSettingsViewModel(
		IProjectSettings projectSettings,
		Endpoints.IWebServiceEndpoints webServicesEndpoints,
		IApplicationDirectories applicationDirectories,
		IEltadorConfigurationProvider configurationProvider,
		IProcessProvider processProvider)
	{
		_projectSettings = projectSettings;
		_webServicesEndpoints = webServicesEndpoints;
		_applicationDirectories = applicationDirectories;
		_configurationProvider = configurationProvider;
		_processProvider = processProvider;
		// Fields are seeded directly rather than through the setters, so construction writes
		// nothing.
		_usedWebservicesEndpoints = _projectSettings.WebservicesEndpoint;
		_rendererBinariesPath = _applicationDirectories.RendererBinaries;
		_prioritizePreConfigDuringStartup = _projectSettings.PrioritizePreConfigDuringStartup;
	}

	public PluginEndpointType UsedWebservicesEndpoints
	{
		get => _usedWebservicesEndpoints;

		set
		{
			if (SetProperty(ref _usedWebservicesEndpoints, value))
			{
				OnUsedWebservicesEndpointsChanged();
			}
		}
	}

	public string RendererBinariesPath
	{
		get => _rendererBinariesPath;

		set
		{
			if (SetProperty(ref _rendererBinariesPath, value))
			{
				OnRendererBinariesPathChanged();
			}
		}
	}

	public bool PrioritizePreConfigDuringStartup
	{
		get => _prioritizePreConfigDuringStartup;

		set
		{
			if (SetProperty(ref _prioritizePreConfigDuringStartup, value))
			{
				OnPrioritizePreConfigDuringStartupChanged();
			}
		}
	}

	public void OpenLogs()
	{
		// Shell execution opens the logs directory with the system's default handler.
		var psi = new ProcessStartInfo { FileName = _applicationDirectories.Logs, UseShellExecute = true };
		_processProvider.Start(psi);
	}

	private void OnUsedWebservicesEndpointsChanged()
	{
		// Both the live endpoints object and the project settings are switched, and the settings
		// are written immediately.
		_webServicesEndpoints.CurrentEndpointType = _usedWebservicesEndpoints;
		_projectSettings.WebservicesEndpoint = _usedWebservicesEndpoints;
		_projectSettings.Save();
	}

	private void OnRendererBinariesPathChanged()
	{
		var directory = _rendererBinariesPath;
		// Example: for /a/b/bin with /a/SystemData/Textures present, the loop stops at /a and
		// saves RootDir /a, BinariesDir b/bin and TexturesDir SystemData/Textures.
		while (directory != null && !Directory.Exists(Path.Combine(directory, TexturesSubDir)))
		{
			// traverse parent directories until maybe there is a SystemData/Textures directory
			directory = Path.GetDirectoryName(directory);
		}

		// GetDirectoryName returns null once past the root, so if no ancestor has the marker
		// nothing is saved, though the property keeps the new path.
		if (directory == null)
		{
			return;
		}

		_configurationProvider.SaveUserConfiguration(new EltadorConfiguration
		{
			Renderer = new EltadorConfiguration.RendererConfiguration
			{
				RootDir = directory,
				BinariesDir = Path.GetRelativePath(directory, _rendererBinariesPath),
				TexturesDir = TexturesSubDir,
			},
		});

		if (OperatingSystem.IsMacOS())
		{
			// GetVulkanEnvironmentVariables throws when no Vulkan resources are found, and that
			// exception leaves this handler after the user configuration has already been saved.
			var config = LaunchConfig.Load(SpecialPaths.EltadorRepoRoot);
			config.EnvironmentVariables = GetVulkanEnvironmentVariables(_rendererBinariesPath);
			config.Save(SpecialPaths.EltadorRepoRoot);
		}
	}

	/// <summary>
	/// Uses the same upward search as the textures lookup, but throws ArgumentException if no
	/// ancestor holds Resources/vulkan.
	/// </summary>
	public static Dictionary<string, string> GetVulkanEnvironmentVariables(string rendererBinaries)
	{
		var directory = rendererBinaries;
		while (directory != null && !Directory.Exists(Path.Combine(directory, VulkanResourcesDir)))
		{
			// traverse parent directories until maybe there is a Resources/vulkan directory
			directory = Path.GetDirectoryName(directory);
		}

		if (directory == null)
		{
			throw new ArgumentException($"Could not locate Vulkan resources directory for path '{rendererBinaries}'");
		}

		var vulkanResources = Path.Combine(directory, VulkanResourcesDir);
		// Entries whose paths do not exist are dropped, so the result may hold two, one or no
		// variables.
		return new Dictionary<string, string>
		{
			{ "VK_LAYER_PATH", Path.Combine(vulkanResources, "explicit_layer.d") },
			{ "VK_ICD_FILENAMES", Path.Combine(vulkanResources, "icd.d", "MoltenVK_icd.json") },
		}.Where(c => Path.Exists(c.Value)).ToDictionary(c => c.Key, c => c.Value);
	}

	private void OnPrioritizePreConfigDuringStartupChanged()
	{
		_projectSettings.PrioritizePreConfigDuringStartup = _prioritizePreConfigDuringStartup;
		_projectSettings.Save();
	}
}
