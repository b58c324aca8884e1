// The host's services that AimpCore hands out: an interface and its wrapper each. Nothing in the
// module calls a member of them, so they declare none.

namespace aimp_dotnet_sdk.actions
{
	/// <summary>
	/// PluginTests expects ICore.ServiceActionManager to return an AimpServiceActionManager, the
	/// same instance on every read. The same holds for each wrapper below.
	/// </summary>
	public interface IServiceActionManager
	{
	}

	/// <summary>
	/// This is the wrapper AimpCore returns for the action manager.
	/// </summary>
	internal class AimpServiceActionManager : IServiceActionManager
	{
	}
}

namespace aimp_dotnet_sdk.core
{
	public interface IServiceConfig
	{
	}

	internal class AimpServiceConfig : IServiceConfig
	{
	}

	public interface IServiceShutdown
	{
	}

	internal class AimpServiceShutdown : IServiceShutdown
	{
	}

	public interface IServiceVersionInfo
	{
	}

	internal class AimpServiceVersionInfo : IServiceVersionInfo
	{
	}
}

namespace aimp_dotnet_sdk.tagEditor
{
	public interface IServiceFileTagEditor
	{
	}

	internal class AimpServiceFileTagEditor : IServiceFileTagEditor
	{
	}
}

namespace aimp_dotnet_sdk.optionsDialog
{
	/// <summary>
	/// This interface has neither a wrapper nor an ICore member here.
	/// </summary>
	public interface IOptionsDialogFrame
	{
	}
}

namespace aimp_dotnet_sdk.threading
{
	/// <summary>
	/// Like IOptionsDialogFrame, this interface has neither a wrapper nor an ICore member.
	/// </summary>
	public interface ITask
	{
	}

	public interface IServiceThreads
	{
	}

	internal class AimpServiceThreads : IServiceThreads
	{
	}
}

namespace aimp_dotnet_sdk.menu
{
	public interface IServiceMenuManager
	{
	}

	internal class AimpServiceMenuManager : IServiceMenuManager
	{
	}
}

namespace aimp_dotnet_sdk.messageDispatcher
{
	public interface IServiceMessageDispatcher
	{
	}

	internal class AimpServiceMessageDispatcher : IServiceMessageDispatcher
	{
	}
}

namespace aimp_dotnet_sdk.mui
{
	public interface IServiceMUI
	{
	}

	internal class AimpServiceMUI : IServiceMUI
	{
	}
}

namespace aimp_dotnet_sdk.player
{
	public interface IServicePlayer
	{
	}

	internal class AimpServicePlayer : IServicePlayer
	{
	}
}

namespace aimp_dotnet_sdk.playlists
{
	public interface IServicePlaylistManager
	{
	}

	internal class AimpServicePlaylistManager : IServicePlaylistManager
	{
	}
}

namespace aimp_dotnet_sdk.gui
{
	public interface IServiceUI
	{
	}

	internal class AimpServiceUI : IServiceUI
	{
	}
}

namespace aimp_dotnet_sdk.remote
{
	/// <summary>
	/// ICore exposes this interface as RemoteAPI.
	/// </summary>
	public interface IRemoteAPI
	{
	}

	/// <summary>
	/// The wrapper is spelled "Api", while the interface is spelled "API".
	/// </summary>
	internal class AimpRemoteApi : IRemoteAPI
	{
	}
}
