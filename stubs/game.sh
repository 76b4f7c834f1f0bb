#!/usr/bin/env bash
# Stand-in for the game's side of the hand-off, which this machine does not have. Given the
# bridge's folder, it keeps session.txt fresh with one session token and prints and removes each
# action.ready that the bridge writes there.
set -eu
dir="${1:?usage: game.sh BRIDGE_FOLDER}"
session="game-$(od -An -N8 -tx1 /dev/urandom | tr -d ' \n')"
echo "Session $session in $dir"
last=0
while true; do
  if (( SECONDS != last )); then
    printf '%s\n' "$session" > "$dir/session.tmp" && mv -f "$dir/session.tmp" "$dir/session.txt"
    last=$SECONDS
  fi
  if [[ -f "$dir/action.ready" ]]; then
    mapfile -t lines < "$dir/action.ready"
    rm -f "$dir/action.ready"
    echo "Action: session=${lines[0]-} id=${lines[1]-} unitCoins=${lines[2]-}"
  fi
  sleep 0.1
done
