#!/usr/bin/env bash
# End-to-end: starts the program as stubs/run does and, with curl and a cookie jar, signs in through
# the stand-in, checks the list, presses Start on one host, then signs out. Stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
export STANDIN_DIR=$(mktemp -d) PROXY_PORT=8888
app=https://localhost:5001
setsid stubs/run > "$STANDIN_DIR/app.log" 2>&1 &
run=$!
trap 'kill -- -$run 2> /dev/null; sleep 1' EXIT
fail() { echo "FAIL: $*"; tail -30 "$STANDIN_DIR/app.log"; cat "$STANDIN_DIR/standin.log"; exit 1; }
trap 'fail "step at line $LINENO failed"' ERR
for _ in $(seq 120); do curl -sk -o /dev/null "$app/Home/Error" && break; sleep 1; done

jar=$STANDIN_DIR/jar
web() { curl -sk -c "$jar" -b "$jar" "$@"; }
azure() { curl -s --proxy "http://127.0.0.1:$PROXY_PORT" --cacert "$STANDIN_DIR/cert.pem" "$@"; }
fields() { grep -o "name=\"$1\" [^>]*value=\"[^\"]*\"" | head -1 | sed 's/.*value="//; s/"$//'; }

# Sign in: the app sends the browser to authorize, whose form posts back to /signin-oidc.
authorize=$(web -o /dev/null -w '%{redirect_url}' "$app/")
[[ $authorize == https://login.microsoftonline.com/*/oauth2/v2.0/authorize* ]] || fail "no sign-in redirect: $authorize"
form=$(azure "$authorize")
web -o /dev/null --data-urlencode "code=$(fields code <<< "$form")" --data-urlencode "state=$(fields state <<< "$form")" "$app/signin-oidc"

page=$(web "$app/")
grep -q "vm1.contoso.com" <<< "$page" && grep -q "vm2.contoso.com" <<< "$page" || fail "visible hosts not listed"
! grep -q "vm3.contoso.com" <<< "$page" || fail "host in maintenance listed"
[ "$(grep -c '>Start</button>' <<< "$page")" = 2 ] || fail "not one Start button per host"

# Start vm1 and see it running and tagged; vm3, which is not listed, is refused and not started.
resource=$(fields resourceId <<< "$page")
start() { web -o /dev/null -w '%{http_code}' --data-urlencode "__RequestVerificationToken=$(fields __RequestVerificationToken <<< "$page")" \
    --data-urlencode "resourceId=$1" "$app/Home/StartSessionHostVM"; }
[ "$(start "${resource%1}3")" = 403 ] || fail "unlisted host not refused"
! grep -q "vm3/start" "$STANDIN_DIR/standin.log" || fail "unlisted host started"
start "$resource" > /dev/null
grep -q "VM running" <<< "$(web "$app/")" || fail "started host not running"
grep -q "POST management.azure.com/*${resource#/}/start 202" "$STANDIN_DIR/standin.log" || fail "no start logged"
grep -q "PATCH management.azure.com/*${resource#/} 200" "$STANDIN_DIR/standin.log" || fail "no tag PATCH logged"

# Sign out through the stand-in's logout, back to the signed-out page; the next visit signs in again.
logout=$(web -o /dev/null -w '%{redirect_url}' "$app/MicrosoftIdentity/Account/SignOut")
grep -q "signed out" <<< "$(web -L "$(azure -o /dev/null -w '%{redirect_url}' "$logout")")" || fail "no signed-out page"
[[ $(web -o /dev/null -w '%{redirect_url}' "$app/") == *"/oauth2/v2.0/authorize"* ]] || fail "still signed in"
echo "e2e: passed"
