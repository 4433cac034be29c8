#!/bin/bash
# Runs the built exe as the front end does: one JSON envelope on standard input, then standard output,
# standard error and the exit code are checked. Needs DISPLAY on Xvfb, xdotool, xclip and ImageMagick,
# and the build and stubs/libuser32.so made first (see README.md).
cd "$(dirname "$0")/.."
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs" HOME="$(mktemp -d)"
EXE=bin/Release/net48/NativeWorkbench.exe T="$HOME" passed=0 failed=0

start() { mono "$EXE" <<<"$1" >"$T/out" 2>"$T/err" & PID=$!; }
finish() { wait $PID; RC=$?; OUT=$(cat "$T/out"); ERR=$(grep -v 'X locale' "$T/err"); }
run() { start "$1"; finish; }
# window NAME: waits until the exe shows a window of that name and prints its id
window() { timeout 20 xdotool search --sync --onlyvisible --name "$1" | head -1; }
check() { # NAME OUT ERR RC
  if [ "$OUT" = "$2" ] && [ "$ERR" = "$3" ] && [ "$RC" = "$4" ]; then passed=$((passed+1)); echo "ok   $1"
  else failed=$((failed+1)); echo "FAIL $1: rc=$RC out=$OUT err=$ERR"; fi
}
ok() { check "$1" "{\"result\":$2}" "" 0; }
fails() { check "$1" "" "$2" 1; }

run '{"operation":"protect","payload":{"text":"héllo 世界"}}'
run "{\"operation\":\"unprotect\",\"payload\":{\"bytes\":\"$(sed 's/.*:"\(.*\)"}/\1/' <<<"$OUT")\"}}"; ok "protect then unprotect" '"héllo 世界"'
run '{"operation":"unprotect","payload":{"bytes":"not base64!"}}'; fails "unprotect bad base64" FormatException

export http_proxy=http://127.0.0.1:3128
run '{"operation":"imageHostProxy","payload":{"url":"https://images.example/a.png"}}'; ok "imageHostProxy https" '"http://127.0.0.1:3128/"'
run '{"operation":"imageHostProxy","payload":{"url":"http://images.example/a.png"}}'; ok "imageHostProxy http" '""'
run '{"operation":"imageHostProxy","payload":{"url":"https://127.0.0.1/a.png"}}'; ok "imageHostProxy loopback" '""'
run '{"operation":"imageHostProxy","payload":{"url":"not a url"}}'; fails "imageHostProxy bad url" UriFormatException
run '{"operation":"updateProxy"}'; ok "updateProxy" '"http://127.0.0.1:3128/"'
unset http_proxy

printf 'from xclip' | xclip -selection clipboard >/dev/null 2>&1
run '{"operation":"clipboardText"}'; ok "clipboardText" '"from xclip"'
run '{"operation":"clipboardImage"}'; ok "clipboardImage without image" null
run '{"operation":"clipboardWriteText","payload":{"text":"written"}}'; ok "clipboardWriteText" true
convert -size 4x4 xc:'#ff0800' "$T/red.png"
run "{\"operation\":\"clipboardWriteImage\",\"payload\":{\"path\":\"$T/red.png\"}}"; ok "clipboardWriteImage" true
run "{\"operation\":\"clipboardWriteImage\",\"payload\":{\"path\":\"$T/none.png\"}}"; fails "clipboardWriteImage missing file" FileNotFoundException

printf '#!/bin/sh\ntouch "%s/opened"\n' "$T" > "$T/open.sh"; chmod +x "$T/open.sh"
run "{\"operation\":\"openPath\",\"payload\":{\"path\":\"$T/open.sh\"}}"; sleep 1; [ -e "$T/opened" ] || OUT="script did not run"; ok "openPath runs a script" true

mkdir "$T/a b"; touch "$T/a b/pic.png"
EXPLORER_LOG="$T/explorer.log" run "{\"operation\":\"reveal\",\"payload\":{\"path\":\"$T/a b/x\\\"y.png\"}}"
[ "$(cat "$T/explorer.log")" = "/select,$T/a b/xy.png" ] || OUT="explorer got: $(cat "$T/explorer.log")"; ok "reveal" true

open="{\"operation\":\"dialog\",\"payload\":{\"mode\":\"open\",\"options\":{\"title\":\"Open it\",\"filters\":[{\"name\":\"Images\",\"extensions\":[\"png\"]}],\"defaultPath\":\"$T/a b/pic.png\"}}}"
start "$open"; xdotool key --window "$(window 'Open it')" Return; finish; ok "open dialog" "[\"$T/a b/pic.png\"]"
start "$open"; xdotool key --window "$(window 'Open it')" Escape; finish; ok "open dialog cancelled" '[]'
start "{\"operation\":\"dialog\",\"payload\":{\"mode\":\"save\",\"options\":{\"title\":\"Save it\",\"defaultPath\":\"$T/new.png\"}}}"
xdotool key --window "$(window 'Save it')" Return; finish; ok "save dialog" "[\"$T/new.png\"]"
# The folder dialog lists Desktop, then Personal (HOME) under it; Personal is clicked, then OK.
start '{"operation":"dialog","payload":{"options":{"title":"Pick folder","properties":["openDirectory"]}}}'
W=$(window 'Browse For Folder'); sleep 1; xdotool mousemove --window $W 100 86 click 1 sleep 0.5 mousemove --window $W 175 296 click 1
finish; ok "folder dialog" "[\"$T\"]"
run '{"operation":"dialog","payload":{"mode":"open"}}'; fails "dialog without options" KeyNotFoundException

# The picker captures the screen, so a full-screen window of one colour is shown first.
convert -size 1024x768 xc:'#ff0800' "$T/screen.png"; display -geometry +0+0 -backdrop "$T/screen.png" & SHOWN=$!
timeout 20 xdotool search --sync --onlyvisible --class display >/dev/null; sleep 1
for press in "click 1:\"#ff0800\"" "key Escape:null" "click 3:null"; do
  start '{"operation":"pickScreenColor"}'; W=$(window 'Esc'); sleep 1
  xdotool mousemove 200 200 windowfocus $W ${press%%:*}; finish; ok "pickScreenColor ${press%%:*}" "${press#*:}"
done
kill $SHOWN

run '{"operation":"nothing"}'; fails "unknown operation" InvalidOperationException
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
