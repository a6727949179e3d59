#!/bin/sh
# Builds the Windows stand-in into out/ (see README.md):
#  - the DLL stand-ins as lib<dll>.so (gcc), which Mono finds on LD_LIBRARY_PATH;
#  - out/mono-config, Mono's configuration (MONO_CONFIG) without its mapping of kernel32.dll
#    into the Mono runtime itself, so that kernel32.dll is libkernel32.so like the other DLLs;
#  - winhost.exe (dotnet build), which the scripts in System32/ run with mono.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/out"
for dll in msi kernel32 user32 httpapi rstrtmgr shell32 Wtsapi32; do
    src=$(echo "$dll" | tr 'A-Z' 'a-z')
    gcc -std=gnu11 -Wall -Wextra -O2 -shared -fPIC -fvisibility=hidden \
        -o "$here/out/lib$dll.so" "$here/native/$src.c"
done
config=/etc/mono/config
if [ ! -f "$config" ]; then
    config=$(dirname "$(dirname "$(command -v mono)")")/etc/mono/config
fi
sed '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' "$config" > "$here/out/mono-config"
dotnet build "$here/winhost/winhost.csproj" -nologo -v q
