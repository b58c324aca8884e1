/*
 * Wraps the native core pointer received in OnPluginInitialize and hands out one wrapper object
 * per core service. Each service property builds its wrapper on first read and returns that same
 * wrapper afterwards. Dispose disposes every wrapper that was built and implements IDisposable.
 * The core pointer is kept in a static field, so each new AimpCore replaces it and GetAimpCore
 * returns the latest one to any caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using aimp_dotnet_sdk.actions;
using aimp_dotnet_sdk.core;
using aimp_dotnet_sdk.gui;
using aimp_dotnet_sdk.menu;
using aimp_dotnet_sdk.messageDispatcher;
using aimp_dotnet_sdk.mui;
using aimp_dotnet_sdk.player;
using aimp_dotnet_sdk.playlists;
using aimp_dotnet_sdk.remote;
using aimp_dotnet_sdk.tagEditor;
using aimp_dotnet_sdk.threading;

namespace aimp_dotnet_sdk
{
	/// <summary>
	/// Has no state, and its only member is an empty constructor.
	/// </summary>
	internal sealed class AimpConverter
	{
		[DebuggerStepThrough]
		[SecurityCritical]
		public AimpConverter()
		{
		}
	}
	[SecurityCritical]
	internal class AimpCore : ICore, IDisposable
	{
		/// <summary>
		/// Static and shared by all instances. Each constructor overwrites it, and Dispose leaves
		/// it as it is.
		/// </summary>
		private static unsafe global::IAIMPCore* _core;

		/// <summary>
		/// Each service field is null until its property is first read, and is then set to that
		/// wrapper.
		/// </summary>
		private aimp_dotnet_sdk.actions.IServiceActionManager _actionManager;

		private aimp_dotnet_sdk.core.IServiceConfig _config;

		private aimp_dotnet_sdk.tagEditor.IServiceFileTagEditor _fileTagEditor;

		private aimp_dotnet_sdk.core.IServiceShutdown _shutdown;

		private aimp_dotnet_sdk.core.IServiceVersionInfo _versionInfo;

		private aimp_dotnet_sdk.threading.IServiceThreads _threads;

		private aimp_dotnet_sdk.menu.IServiceMenuManager _menuManager;

		private aimp_dotnet_sdk.messageDispatcher.IServiceMessageDispatcher _messageDispatcher;

		private aimp_dotnet_sdk.mui.IServiceMUI _mui;

		private aimp_dotnet_sdk.player.IServicePlayer _player;

		private aimp_dotnet_sdk.playlists.IServicePlaylistManager _playlistManager;

		private aimp_dotnet_sdk.gui.IServiceUI _ui;

		private aimp_dotnet_sdk.remote.IRemoteAPI _remoteAPI;

		/// <summary>
		/// Stores only the pointer and creates no service wrapper.
		/// </summary>
		[SecurityCritical]
		internal unsafe AimpCore(global::IAIMPCore* core)
		{
			_core = core;
		}

		/// <summary>
		/// The same pattern is used by every service property below: create on first read, keep in
		/// the field, then return the kept one.
		/// </summary>
		public virtual aimp_dotnet_sdk.actions.IServiceActionManager ServiceActionManager
		{
			[SecurityCritical]
			get
			{
				if (_actionManager == null)
				{
					_actionManager = new AimpServiceActionManager();
				}
				return _actionManager;
			}
		}

		public virtual aimp_dotnet_sdk.core.IServiceConfig ServiceConfig
		{
			[SecurityCritical]
			get
			{
				if (_config == null)
				{
					_config = new AimpServiceConfig();
				}
				return _config;
			}
		}

		public virtual aimp_dotnet_sdk.tagEditor.IServiceFileTagEditor ServiceFileTagEditor
		{
			[SecurityCritical]
			get
			{
				if (_fileTagEditor == null)
				{
					_fileTagEditor = new AimpServiceFileTagEditor();
				}
				return _fileTagEditor;
			}
		}

		public virtual aimp_dotnet_sdk.core.IServiceShutdown ServiceShutdown
		{
			[SecurityCritical]
			get
			{
				if (_shutdown == null)
				{
					_shutdown = new AimpServiceShutdown();
				}
				return _shutdown;
			}
		}

		public virtual aimp_dotnet_sdk.core.IServiceVersionInfo ServiceVersionInfo
		{
			[SecurityCritical]
			get
			{
				if (_versionInfo == null)
				{
					_versionInfo = new AimpServiceVersionInfo();
				}
				return _versionInfo;
			}
		}

		public virtual aimp_dotnet_sdk.threading.IServiceThreads ServiceThreads
		{
			[SecurityCritical]
			get
			{
				if (_threads == null)
				{
					_threads = new AimpServiceThreads();
				}
				return _threads;
			}
		}

		public virtual aimp_dotnet_sdk.menu.IServiceMenuManager ServiceMenuManager
		{
			[SecurityCritical]
			get
			{
				if (_menuManager == null)
				{
					_menuManager = new AimpServiceMenuManager();
				}
				return _menuManager;
			}
		}

		public virtual aimp_dotnet_sdk.messageDispatcher.IServiceMessageDispatcher ServiceMessageDispatcher
		{
			[SecurityCritical]
			get
			{
				if (_messageDispatcher == null)
				{
					_messageDispatcher = new AimpServiceMessageDispatcher();
				}
				return _messageDispatcher;
			}
		}

		public virtual aimp_dotnet_sdk.mui.IServiceMUI ServiceMUI
		{
			[SecurityCritical]
			get
			{
				if (_mui == null)
				{
					_mui = new AimpServiceMUI();
				}
				return _mui;
			}
		}

		public virtual aimp_dotnet_sdk.player.IServicePlayer ServicePlayer
		{
			[SecurityCritical]
			get
			{
				if (_player == null)
				{
					_player = new AimpServicePlayer();
				}
				return _player;
			}
		}

		public virtual aimp_dotnet_sdk.playlists.IServicePlaylistManager ServicePlaylistManager
		{
			[SecurityCritical]
			get
			{
				if (_playlistManager == null)
				{
					_playlistManager = new AimpServicePlaylistManager();
				}
				return _playlistManager;
			}
		}

		public virtual aimp_dotnet_sdk.gui.IServiceUI ServiceUI
		{
			[SecurityCritical]
			get
			{
				if (_ui == null)
				{
					_ui = new AimpServiceUI();
				}
				return _ui;
			}
		}

		/// <summary>
		/// Same lazy pattern, here for the remote API wrapper.
		/// </summary>
		public virtual aimp_dotnet_sdk.remote.IRemoteAPI RemoteAPI
		{
			[SecurityCritical]
			get
			{
				if (_remoteAPI == null)
				{
					_remoteAPI = new AimpRemoteApi();
				}
				return _remoteAPI;
			}
		}

		/// <summary>
		/// Disposes only wrappers that were built and implement IDisposable, in field order. The
		/// fields are not cleared afterwards.
		/// </summary>
		[SecurityCritical]
		private void DisposeServices()
		{
			if (_actionManager is IDisposable disposable)
			{
				disposable.Dispose();
			}
			if (_config is IDisposable disposable2)
			{
				disposable2.Dispose();
			}
			if (_fileTagEditor is IDisposable disposable3)
			{
				disposable3.Dispose();
			}
			if (_shutdown is IDisposable disposable4)
			{
				disposable4.Dispose();
			}
			if (_versionInfo is IDisposable disposable5)
			{
				disposable5.Dispose();
			}
			if (_threads is IDisposable disposable6)
			{
				disposable6.Dispose();
			}
			if (_menuManager is IDisposable disposable7)
			{
				disposable7.Dispose();
			}
			if (_messageDispatcher is IDisposable disposable8)
			{
				disposable8.Dispose();
			}
			if (_mui is IDisposable disposable9)
			{
				disposable9.Dispose();
			}
			if (_player is IDisposable disposable10)
			{
				disposable10.Dispose();
			}
			if (_playlistManager is IDisposable disposable11)
			{
				disposable11.Dispose();
			}
			if (_ui is IDisposable disposable12)
			{
				disposable12.Dispose();
			}
			if (_remoteAPI is IDisposable disposable13)
			{
				disposable13.Dispose();
			}
			// Keeps this instance reachable until the last wrapper has been disposed.
			GC.KeepAlive(this);
		}

		[SecurityCritical]
		private void DisposeManaged()
		{
			DisposeServices();
		}

		/// <summary>
		/// Returns the pointer from the most recent constructor call, or null before any AimpCore
		/// was built.
		/// </summary>
		[SecurityCritical]
		internal unsafe static IAIMPCore* GetAimpCore()
		{
			return _core;
		}

		/// <summary>
		/// Both branches end in DisposeServices, because DisposeManaged only calls it.
		/// </summary>
		[SecurityCritical]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DisposeManaged();
				return;
			}
			DisposeServices();
		}

		[DebuggerHidden]
		[SecurityCritical]
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		[DebuggerStepThrough]
		[SecurityCritical]
		static AimpCore()
		{
		}
	}
}
