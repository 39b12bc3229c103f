# Stand-in for the bot's Start-Clippie.ps1 (the bot is not in this repository), written in bash
# for the powershell.exe stand-in. The start command copies it into the install folder.
# Starts one clippie-bot stand-in for the instance in the background, unless one already runs.
cd "$(dirname "$0")" || exit 1
while [ $# -gt 0 ]; do
  case "$1" in
    -EnvironmentFile) environment=$2; shift ;;
    -InstanceName) name=$2; shift ;;
  esac
  shift
done
mkdir -p run
pid_file="run/$name.pid"
if [ -f "$pid_file" ] && kill -0 "$(cat "$pid_file")" 2>/dev/null; then
  echo "$name is already running."
  exit 0
fi
nohup clippie-bot "$environment" "$name" >/dev/null 2>&1 &
echo $! > "$pid_file"
echo "Started $name."
