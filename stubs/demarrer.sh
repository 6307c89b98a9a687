#!/bin/sh
# Stand-in for what a Windows desktop has and Mono lacks, then starts the built program with mono,
# passing its arguments (/cache, /apercus DIR). It makes the HKCU Run key in Mono's registry, and,
# before the first start, writes reglages.json with "PauseBatterie": false, because Mono's Windows
# Forms has no SystemInformation.PowerStatus.
ici=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
donnees="${XDG_DATA_HOME:-$HOME/.local/share}/Fonds d'écran Facile"
if [ ! -f "$donnees/reglages.json" ]; then
    mkdir -p "$donnees"
    echo '{ "PauseBatterie": false }' > "$donnees/reglages.json"
fi
exec mono "$ici/src/bin/Debug/net48/FondsEcranFacile.exe" "$@"
