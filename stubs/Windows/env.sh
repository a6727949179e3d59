# Sourced (". stubs/Windows/env.sh") to run programs on the Windows stand-in (see README.md):
# its commands first on PATH, its DLLs on LD_LIBRARY_PATH, its Mono configuration, and paths
# with backslashes. OBROTRO_WINDOWS_STATE and MONO_REGISTRY_PATH are left to the caller (a
# fresh folder each for each run of a test); OBROTRO_WINDOWS and OBROTRO_WINDOWS_ARCH too.
_obrotro_windows=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
export PATH="$_obrotro_windows/System32:$PATH"
export LD_LIBRARY_PATH="$_obrotro_windows/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$_obrotro_windows/out/mono-config"
export MONO_IOMAP=all
unset _obrotro_windows
