#!/usr/bin/env bash
# Starts SelbeRia here: lays out an install folder, starts the backend stand-in on 127.0.0.1:8750 and runs the agent
# under mono-service in the foreground. Usage: ./start.sh [INSTALL_DIR]   (default ./install; Ctrl+C stops both)
set -euo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
install=$(mkdir -p "${1:-$repo/install}" && cd "${1:-$repo/install}" && pwd)

dotnet build "$repo/src/SelbeRia.csproj" -v q -nologo
rm -rf "$install"/*
cp -a "$repo/src/bin/Debug/net48/." "$install/"
cp -a "$repo/stubs/tools/." "$install/"
cp /usr/bin/mono-sgen "$install/SelbeRia"      # MainModule is then the install folder (PLATFORM.md)
echo debug > "$install/debug.aeit"             # the agent's own switch for its detailed log lines
mkdir -p "$install/replies" "$install/demoapp" "$install/srkdemo"
cp "$repo/stubs/backend/replies/"*.json "$install/replies/"
echo "demo file" > "$install/demoapp/app.bin"
mkdir -p "$install/remediationdemo/app" "$install/remediationdemo/backup"
echo "demo app" > "$install/remediationdemo/app/app.bin"
printf 'infected by the remediation demo\n' > "$install/remediationdemo/infected.bin"   # the reply rule holds its SHA-256
echo "clean copy" > "$install/remediationdemo/backup/infected.bin"
mkdir -p "$install/update" "$install/uninstall-leftover/bin"                # a folder an uninstall left, for CleanupJobs
echo "left behind by an uninstall" > "$install/uninstall-leftover/bin/app.dll"
echo "$install/uninstall-leftover" > "$install/update/undeleted.log"
echo "scanned by InDepthAnalysis" > "$install/srkdemo/sample.txt"

# settings.cfg and the backend's GetSettings reply, encrypted with the agent's own Crypto; the registry keys the jobs look up
csharp -r:"$install/Agent.exe" -r:"$install/Newtonsoft.Json.dll" <<CS
using Microsoft.Win32;
var settings = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText("$repo/src/settings.json"));
System.IO.File.WriteAllText("$install/settings.cfg", SelbeRia.Crypto.Encrypt(settings.ToString()));
settings["MaliciousProcess"] = "sleep"; settings["MaliciousCertificateSigner"] = "CN=Unknown Publisher";
System.IO.File.WriteAllText("$install/replies/settings.enc", SelbeRia.Crypto.Encrypt(settings.ToString()));
var word = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Word\Security");   // read by MacroInfoCollector
word.SetValue("VBAWarnings", 2, RegistryValueKind.DWord);
word.CreateSubKey(@"Trusted Locations\Location0").SetValue("Path", @"C:\Users\Public\Documents\");
Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Excel\Security").SetValue("VBAWarnings", 4, RegistryValueKind.DWord);
foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
    var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey((view == RegistryView.Registry32 ? @"SOFTWARE\WOW6432Node" : @"SOFTWARE") + @"\Microsoft\Windows\CurrentVersion\Uninstall");
    if (view == RegistryView.Registry64) {
        var app = key.CreateSubKey("SelbeRiaDemoApp");
        app.SetValue("DisplayName", "SelbeRia Demo App");
        app.SetValue("UninstallString", "rm -rf $install/demoapp");
        var remediated = key.CreateSubKey("SelbeRiaRemediationDemo");
        remediated.SetValue("DisplayName", "SelbeRia Remediation Demo");
        remediated.SetValue("QuietUninstallString", "rm -rf $install/remediationdemo/app");
    }
}
CS

python3 "$repo/stubs/backend/backend.py" 8750 "$install/replies" "$install/backend-requests.log" &
backend=$!
trap 'kill $backend 2>/dev/null; true' EXIT
echo "SelbeRia installed in $install; backend stand-in on 127.0.0.1:8750 (pid $backend). Ctrl+C stops."
cd "$install"
PATH="$install:/opt/pwsh:$PATH" ./SelbeRia /usr/lib/mono/4.5/mono-service.exe -d:"$install" -l:"$install/agent.lock" "$install/Agent.exe"
