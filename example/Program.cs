using System;
using System.Runtime.InteropServices;

// Plays the host's part: gets the plugin, initializes it with a core, notifies it and finalizes it.
// The module's exit runs when this process exits.
unsafe
{
	IAIMPPlugin* plugin = Module1.CreateManagedPluginInstance();
	Console.WriteLine($"plugin: 0x{(ulong)plugin:X}");
	Console.WriteLine($"module loaded: {Module1.IsModuleLoaded()}");

	// A blank native block stands in for the host's core object: no host runs here.
	IAIMPCore* core = (IAIMPCore*)NativeMemory.AllocZeroed((nuint)sizeof(IAIMPCore));
	Console.WriteLine($"initialize: {Module1.OnPluginInitialize((Plugin*)plugin, core)}");
	Module1.OnPluginNotify((Plugin*)plugin, 0, null);
	Console.WriteLine("notify: sent");
	Console.WriteLine($"finalize: {Module1.OnPluginFinalize((Plugin*)plugin)}");
	Console.WriteLine($"module loaded: {Module1.IsModuleLoaded()}");
	NativeMemory.Free(core);
}
