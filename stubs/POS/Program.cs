// Stand-in for the point-of-sale main app that the launcher and UpdateWorker start; a release
// carries it as App/POS.exe. Each start appends one line to pos.log beside it, with the time, its
// own path and the version.txt of the install folder above it, then exits.
using System;
using System.IO;
using System.Reflection;

string folder = AppContext.BaseDirectory;
string versionPath = Path.Combine(folder, "..", "version.txt");
string version = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "(none)";
File.AppendAllText(Path.Combine(folder, "pos.log"),
    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Assembly.GetEntryAssembly()!.Location} version={version}{Environment.NewLine}");
