#!/usr/bin/env bash
# Installs what the game and its tests need on a fresh machine: Debian's stockfish, linked where the game looks for it.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/games/stockfish ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq stockfish >/dev/null
fi
mkdir -p BriviNoGame/Assets/Engines
ln -sf /usr/games/stockfish BriviNoGame/Assets/Engines/stockfish
