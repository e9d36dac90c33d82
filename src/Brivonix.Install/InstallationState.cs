namespace Brivonix.Install
{
	/// <summary>
	/// Where the installer stands; RootView shows one page per state.
	/// </summary>
	public enum InstallationState
	{
		Initializing,
		DetectedAbsent,
		DetectedPresent,
		DetectedNewer,
		DetectedUpgrade,
		Applying,
		Applied,
		Failed,
		AnotherRunning
	}

	/// <summary>
	/// How the DLM is started after a first install; the name is passed on as --mode=.
	/// </summary>
	public enum DLMMode
	{
		None,
		Sync,
		Async
	}
}
