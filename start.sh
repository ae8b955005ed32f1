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
mkdir -p "$install/replies" "$install/demoapp" "$install/srkdemo/srkdemo"
cp "$repo/stubs/backend/replies/"*.json "$install/replies/"
echo "demo file" > "$install/demoapp/app.bin"
echo "scanned by InDepthAnalysis" > "$install/srkdemo/srkdemo/sample.txt"

# settings.cfg and the backend's GetSettings reply, encrypted with the agent's own Crypto; the registry keys the jobs look up
csharp -r:"$install/Agent.exe" <<CS
using Microsoft.Win32;
var settings = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText("$repo/src/settings.json"));
System.IO.File.WriteAllText("$install/settings.cfg", SelbeRia.Crypto.Encrypt(settings.ToString()));
settings["MaliciousProcess"] = "sleep"; settings["MaliciousCertificateSigner"] = "CN=Unknown Publisher";
System.IO.File.WriteAllText("$install/replies/settings.enc", SelbeRia.Crypto.Encrypt(settings.ToString()));
foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
    var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey((view == RegistryView.Registry32 ? @"SOFTWARE\WOW6432Node" : @"SOFTWARE") + @"\Microsoft\Windows\CurrentVersion\Uninstall");
    if (view == RegistryView.Registry64) {
        var app = key.CreateSubKey("SelbeRiaDemoApp");
        app.SetValue("DisplayName", "SelbeRia Demo App");
        app.SetValue("UninstallString", "rm -rf $install/demoapp");
    }
}
CS

# InDepthAnalysis scans every fixed drive: as root, a small folder bound under /mnt is one it can finish in 10 seconds
mounted=""
if [ "$(id -u)" = 0 ] && mkdir -p /mnt/selberia-demo && mount --bind "$install/srkdemo" /mnt/selberia-demo; then mounted=/mnt/selberia-demo; fi

python3 "$repo/stubs/backend/backend.py" 8750 "$install/replies" "$install/backend-requests.log" &
backend=$!
trap 'kill $backend 2>/dev/null; [ -n "$mounted" ] && umount "$mounted"; true' EXIT
echo "SelbeRia installed in $install; backend stand-in on 127.0.0.1:8750 (pid $backend). Ctrl+C stops."
cd "$install"
PATH="$install:/opt/pwsh:$PATH" ./SelbeRia /usr/lib/mono/4.5/mono-service.exe --debug -d:"$install" -l:"$install/agent.lock" "$install/Agent.exe"
