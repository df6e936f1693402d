// Stands in for the native core's "freerdp", "licences" and "versions" commands (shared/CONTRACT.md).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

public static partial class Config
{
    // The library's own folder, for its data files: the base directory is the host process's,
    // which for a test runner isn't where the library is.
    static readonly string home = LibraryDir();

    [DllImport("libc.so.6")] static extern unsafe int dladdr(void* address, nint* info);
    [DllImport("kernel32.dll")] static extern unsafe int GetModuleHandleExW(uint flags, void* address, nint* module);
    [DllImport("kernel32.dll")] static extern unsafe uint GetModuleFileNameW(nint module, char* name, uint size);

    static unsafe string LibraryDir()
    {
        void* self = (delegate* unmanaged<byte*, byte*>)&Exports.Call;
        string? file = null;
        nint* info = stackalloc nint[4];
        char* name = stackalloc char[1024];
        // 6: the module that holds the address, without taking a reference on it.
        if (OperatingSystem.IsWindows()) { if (GetModuleHandleExW(6, self, info) != 0) file = new string(name, 0, (int)GetModuleFileNameW(info[0], name, 1024)); }
        else if (dladdr(self, info) != 0) file = Marshal.PtrToStringUTF8(info[0]);
        return string.IsNullOrEmpty(file) ? AppContext.BaseDirectory : Path.GetDirectoryName(Path.GetFullPath(file))!;
    }

    static JsonObject FreeRDP()
    {
        // Beside the program, as the real core looks for it.
        string name = OperatingSystem.IsWindows() ? "freerdp3.dll" : "libfreerdp3.so", file = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(file))
            return new() { ["ok"] = false, ["what"] = "FreeRDP wasn't found", ["detail"] = $"GoodRDP looked for {name} in {AppContext.BaseDirectory}", ["version"] = null };
        var v = FileVersionInfo.GetVersionInfo(file).ProductVersion;
        return new() { ["ok"] = true, ["what"] = "FreeRDP found", ["detail"] = file, ["version"] = string.IsNullOrEmpty(v) ? null : v };
    }

    static string CoreVersion => typeof(Config).Assembly.GetName().Version?.ToString(3) ?? "";

    // The program's own version when the host is GoodRDP.exe; the stand-in ships with it, so its
    // version stands for the program elsewhere (the tests).
    static string ProgramVersion =>
        Environment.ProcessPath is { } p && Path.GetFileNameWithoutExtension(p).Equals("GoodRDP", StringComparison.OrdinalIgnoreCase)
        && FileVersionInfo.GetVersionInfo(p).ProductVersion is { Length: > 0 } v ? v.Split('+')[0] : CoreVersion;

    static List<(string Name, string Version)> Components()
    {
        var f = FreeRDP();
        return
        [
            ("GoodRDP", ProgramVersion),
            ("GoodRDP core (stand-in)", CoreVersion),
            (".NET", Environment.Version.ToString()),
            OperatingSystem.IsWindows() ? ("Windows", Environment.OSVersion.Version.ToString()) : ("OS", RuntimeInformation.OSDescription),
            ("FreeRDP", (string?)f["version"] ?? ((bool)f["ok"]! ? "found" : "not found")),
        ];
    }

    static string VersionLine() => string.Join(" · ", Components().Select(c => $"{c.Name} {c.Version}"));

    static JsonObject Versions() => new()
    {
        ["line"] = VersionLine(),
        ["components"] = new JsonArray(Components().Select(c => (JsonNode?)new JsonObject { ["name"] = c.Name, ["version"] = c.Version }).ToArray()),
    };

    // The texts are data files in licences/ beside the library.
    static JsonArray Licences()
    {
        (string Name, string Version, string Licence, string Where, string Url, string File)[] all =
        [
            ("GoodRDP", ProgramVersion, "MIT", "GoodRDP.exe", "", "GoodRDP.txt"),
            ("Windows App SDK", "1.8", "MIT", "beside GoodRDP.exe", "https://github.com/microsoft/WindowsAppSDK", "WindowsAppSDK.txt"),
            (".NET", Environment.Version.ToString(), "MIT", "beside GoodRDP.exe", "https://github.com/dotnet/runtime", "dotnet.txt"),
            ("Tomlyn", "2.11.1", "BSD-2-Clause", "goodrdp.dll", "https://github.com/xoofx/Tomlyn", "Tomlyn.txt"),
        ];
        return new(all.Select(l => (JsonNode?)new JsonObject
        {
            ["name"] = l.Name, ["version"] = l.Version, ["license"] = l.Licence, ["bundled"] = true, ["where"] = l.Where,
            ["optional"] = false, ["note"] = "", ["url"] = l.Url,
            ["licenceText"] = File.Exists(Path.Combine(home, "licences", l.File)) ? File.ReadAllText(Path.Combine(home, "licences", l.File)) : "",
        }).ToArray());
    }
}
