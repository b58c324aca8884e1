namespace aimp_dotnet_sdk
{
	/// <summary>
	/// The host's services as plugin code sees them; AimpCore implements it.
	/// </summary>
	public interface ICore
	{
		aimp_dotnet_sdk.actions.IServiceActionManager ServiceActionManager { get; }

		aimp_dotnet_sdk.core.IServiceConfig ServiceConfig { get; }

		aimp_dotnet_sdk.tagEditor.IServiceFileTagEditor ServiceFileTagEditor { get; }

		aimp_dotnet_sdk.core.IServiceShutdown ServiceShutdown { get; }

		aimp_dotnet_sdk.core.IServiceVersionInfo ServiceVersionInfo { get; }

		aimp_dotnet_sdk.threading.IServiceThreads ServiceThreads { get; }

		aimp_dotnet_sdk.menu.IServiceMenuManager ServiceMenuManager { get; }

		aimp_dotnet_sdk.messageDispatcher.IServiceMessageDispatcher ServiceMessageDispatcher { get; }

		aimp_dotnet_sdk.mui.IServiceMUI ServiceMUI { get; }

		aimp_dotnet_sdk.player.IServicePlayer ServicePlayer { get; }

		aimp_dotnet_sdk.playlists.IServicePlaylistManager ServicePlaylistManager { get; }

		aimp_dotnet_sdk.gui.IServiceUI ServiceUI { get; }

		aimp_dotnet_sdk.remote.IRemoteAPI RemoteAPI { get; }
	}

	/// <summary>
	/// The managed plugin, handed in by the library's caller.
	/// </summary>
	public interface IPlugin
	{
	}
}
