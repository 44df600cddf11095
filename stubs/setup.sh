# Source this (. stubs/setup.sh) before the tests or the host: it puts the stand-ins of this checkout
# where the installers look for the Windows programs, in a scratch registry and log.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
# Mono runs c:\Windows\System32\regsvr32.exe as /Windows/System32/regsvr32.exe.
ln -sfn "$stubs/Windows" /Windows
export MONO_REGISTRY_PATH=${TMPDIR:-/tmp}/InstallCustomAction/registry STUB_LOG=${TMPDIR:-/tmp}/InstallCustomAction/stubs.log
rm -rf "$MONO_REGISTRY_PATH" "$STUB_LOG"
# The device center's setup sets the App Paths default value to the manager's full path.
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/app paths/ceappmgr.exe"
mkdir -p "$key"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$stubs/ceappmgr.exe" > "$key/values.xml"
