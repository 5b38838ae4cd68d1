# Sourced (as root) by the README's commands and .ci/run: installs what is missing, builds the
# stand-ins, starts the stub support panel server on 443 and Xvfb, and exports DISPLAY and the
# LD_PRELOAD that gives Mono kernel32's GetTickCount64.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
state=/tmp/centralsuporte-stubs
mkdir -p "$state"

if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v osslsigncode >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb xauth osslsigncode
fi

gcc -shared -fPIC -o "$state/libGetTickCount64.so" "$stubs/GetTickCount64.c"
export LD_PRELOAD="$state/libGetTickCount64.so"

# A local CA, trusted by the system and so by Mono, issues the server's certificate for both
# names and the AnyDesk stand-in's code signing certificate.
if [ ! -f "$state/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Central de Suporte stub CA" \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=painel.suporte.example" \
        -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:painel.suporte.example,DNS:download.anydesk.com\n' > "$state/server.ext"
    openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
        -days 3650 -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/O=AnyDesk Software GmbH/CN=AnyDesk Software GmbH" \
        -keyout "$state/anydesk.key" -out "$state/anydesk.csr" 2>/dev/null
    printf 'extendedKeyUsage=codeSigning\n' > "$state/anydesk.ext"
    openssl x509 -req -in "$state/anydesk.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
        -days 3650 -extfile "$state/anydesk.ext" -out "$state/anydesk.crt" 2>/dev/null
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/centralsuporte-stub-ca.crt; then
    cp "$state/ca.crt" /usr/local/share/ca-certificates/centralsuporte-stub-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
grep -q "painel.suporte.example" /etc/hosts || echo "127.0.0.1 painel.suporte.example download.anydesk.com" >> /etc/hosts

mcs -nologo -out:"$state/AnyDesk.exe" -r:System.Windows.Forms "$stubs/AnyDesk.cs"
rm -f "$state/AnyDesk-signed.exe"
osslsigncode sign -certs "$state/anydesk.crt" -key "$state/anydesk.key" \
    -in "$state/AnyDesk.exe" -out "$state/AnyDesk-signed.exe" >/dev/null

[ -f "$state/painel.pid" ] && kill "$(cat "$state/painel.pid")" 2>/dev/null && sleep 0.5
python3 "$stubs/painel.py" --cert "$state/server.crt" --key "$state/server.key" \
    --anydesk "$state/AnyDesk-signed.exe" > "$state/painel.log" 2>&1 &
echo $! > "$state/painel.pid"

export DISPLAY="${DISPLAY:-:99}"
pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1366x900x24 >/dev/null 2>&1 & sleep 1; }
for try in 1 2 3 4 5 6 7 8 9 10; do
    curl -s -o /dev/null https://painel.suporte.example/logo.png && break
    sleep 0.5
done
