#!/bin/sh
# Stand-in for the game client that LaunchService starts as GamePath. It runs no game: it appends
# the arguments it was given to a file, one start per line, the arguments separated by tabs, so a
# test or a run can read what the launcher sent. The file is DORTATOR_GAME_ARGS_FILE, or
# launch-args.txt in the working directory (LaunchService starts it in its own folder).
out="${DORTATOR_GAME_ARGS_FILE:-launch-args.txt}"
tab=$(printf '\t')
(IFS="$tab"; printf '%s\n' "$*") >> "$out"
