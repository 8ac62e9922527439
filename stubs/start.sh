#!/usr/bin/env bash
# Starts the stand-in (Program.cs) for the program's own service and the download hosts on this
# machine: makes a local CA and a certificate for their host names, trusts the CA (system store,
# then Mono through cert-sync), points the names at 127.0.0.1 in /etc/hosts and starts the
# stand-in on port 443 in the background (log: stubs/data/stubs.log). Rerunnable: it keeps the CA,
# renews the certificate, replaces its own /etc/hosts lines and restarts the stand-in it started.
# `stubs/start.sh stop` stops that stand-in and takes its /etc/hosts lines out.
set -euo pipefail
[ "$(id -u)" = 0 ] || exec sudo env "PATH=$PATH" "$0" "$@"
cd "$(dirname "$0")"
mkdir -p pki data
# /etc/hosts takes no wildcards: a download URL's host must be one of these names (the certificate
# also covers every *.baidupcs.com, *.bilivideo.com and *.v.smtcdns.com name).
names="api.service.example d.pcs.baidu.com cdn.baidupcs.com cdn.bilivideo.com cdn.v.smtcdns.com"
tag="# wangpanclient-stubs"

if [ -f data/stubs.pid ]; then
  pid=$(cat data/stubs.pid)
  if grep -qa Stubs.dll "/proc/$pid/cmdline" 2>/dev/null; then
    kill "$pid"; while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
  fi
  rm -f data/stubs.pid
fi
# /etc/hosts is rewritten in place (not replaced), since it may be a mount.
grep -v -- "$tag\$" /etc/hosts > data/hosts.tmp || true
cat data/hosts.tmp > /etc/hosts && rm -f data/hosts.tmp
[ "${1:-}" = stop ] && { echo "stand-in stopped"; exit 0; }

need=()
command -v openssl >/dev/null || need+=(openssl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
command -v cert-sync >/dev/null || need+=(ca-certificates-mono)
command -v curl >/dev/null || need+=(curl)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}"
fi

if [ ! -f pki/ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout pki/ca.key -out pki/ca.crt \
    -subj "/CN=WangpanClient stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
san="DNS:*.baidupcs.com,DNS:*.bilivideo.com,DNS:*.v.smtcdns.com"
for name in $names; do san="$san,DNS:$name"; done
openssl req -newkey rsa:2048 -nodes -keyout pki/server.key -out pki/server.csr -subj "/CN=api.service.example" 2>/dev/null
printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$san" > pki/server.ext
openssl x509 -req -sha256 -days 825 -in pki/server.csr -CA pki/ca.crt -CAkey pki/ca.key -CAcreateserial \
  -extfile pki/server.ext -out pki/server.crt 2>/dev/null

cp pki/ca.crt /usr/local/share/ca-certificates/wangpanclient-stubs.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

for name in $names; do echo "127.0.0.1 $name $tag" >> /etc/hosts; done

dotnet build -c Release -o bin/out --nologo -v q Stubs.csproj >/dev/null
Kestrel__Endpoints__Https__Url=https://127.0.0.1:443 \
Kestrel__Endpoints__Https__Certificate__Path="$PWD/pki/server.crt" \
Kestrel__Endpoints__Https__Certificate__KeyPath="$PWD/pki/server.key" \
  nohup dotnet bin/out/Stubs.dll > data/stubs.log 2>&1 &
echo $! > data/stubs.pid
for _ in $(seq 60); do
  if curl -sf https://api.service.example/v2/info >/dev/null; then
    echo "stand-in running (pid $(cat data/stubs.pid)) on: $names"
    echo "log: $PWD/data/stubs.log; feedback: $PWD/data/feedback; files: $PWD/data/files; policy: $PWD/client-update.json"
    exit 0
  fi
  sleep 0.5
done
echo "stand-in did not answer; see $PWD/data/stubs.log" >&2
exit 1
