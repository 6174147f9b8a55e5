#!/bin/sh
# Starts the launcher on the stand-ins as a user would: builds it, makes a sample game folder (kept once
# made), publishes it, lays the bundle out beside the built launcher, serves updates.example and starts
# the launcher there in portable mode. GAME and SERVED name the folders.
set -e
cd "$(dirname "$0")/.."
GAME=${GAME:-/tmp/taltatec-game} SERVED=${SERVED:-/tmp/taltatec-updates}
dotnet tool restore >/dev/null && dotnet build src -v q -nologo
out=src/bin/Debug/net48
if [ ! -e "$GAME/InfinityRO.exe" ]; then
    mkdir -p "$GAME/InfinityRO_Data/Managed"
    gcc -o "$GAME/InfinityRO.exe" stubs/InfinityRO.c
    echo player > "$GAME/UnityPlayer.dll"; echo code > "$GAME/InfinityRO_Data/Managed/Assembly-CSharp.dll"
    echo assets > "$GAME/InfinityRO_Data/resources.assets"; echo level > "$GAME/InfinityRO_Data/level0"
fi
python3 stubs/updates.py publish "$GAME" "$SERVED" "$out"
python3 stubs/updates.py serve "$SERVED" & server=$!
trap 'kill $server' EXIT
sleep 2
cd "$out" && mono TaltatecRO.exe
