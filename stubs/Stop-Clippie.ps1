# Stand-in for the bot's Stop-Clippie.ps1 (the bot is not in this repository), written in bash
# for the powershell.exe stand-in. Ends the instance's clippie-bot, or every one for "all", and
# prints what it stopped.
cd "$(dirname "$0")" || exit 1
while [ $# -gt 0 ]; do
  [ "$1" = -InstanceName ] && { name=$2; shift; }
  shift
done
stopped=0
for pid_file in run/*.pid; do
  [ -f "$pid_file" ] || continue
  slug=$(basename "$pid_file" .pid)
  [ "$name" = all ] || [ "${slug,,}" = "${name,,}" ] || continue
  pid=$(cat "$pid_file")
  if kill "$pid" 2>/dev/null; then
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    echo "Stopped $slug."
    stopped=1
  fi
  rm -f "$pid_file"
done
[ $stopped = 1 ] || echo "No running Clippie instance matched $name."
