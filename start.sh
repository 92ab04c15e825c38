#!/bin/bash
# (Re)starts the local stack: MariaDB with fresh databases `garvedor` and `mtsdb`, nginx serving
# the admin site on https://127.0.0.1:8443 and the learner site on https://127.0.0.1:8444 (self-signed
# certificate) through two fastcgi-mono-server4 processes, the talk stand-in on http://127.0.0.1:8600 and the
# SmartBill stand-in on http://127.0.0.1:8700. Installs what is missing (Debian packages, NuGet restore) and builds first.
# `./start.sh stop` stops nginx, the two fastcgi servers and the stand-ins (MariaDB keeps running).
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
# SLOT=N (default 0) runs a second stack beside the first: ports +10*N, databases garvedorN and mtsdbN.
SLOT=${SLOT:-0}
SFX=$([ "$SLOT" = 0 ] || echo "$SLOT")
RUN=$ROOT/run$SFX
DB=garvedor$SFX MTS=mtsdb$SFX
TALK=$((8600+SLOT))   # the talk stand-in (stubs/TalkServer/talk.py), named by the sites' "talk" setting
SMARTBILL=$((8700+SLOT))   # the SmartBill stand-in (stubs/SmartBill), the sites' HTTP proxy (Web.config defaultProxy)
SITES="admin:$((8443+10*SLOT)):$((9001+10*SLOT)) front:$((8444+10*SLOT)):$((9002+10*SLOT))"   # site:https port:fastcgi port

stop_pid() {  # stop_pid PIDFILE: stops the process (group) we started and recorded there
  local f=$1 p
  [ -f "$f" ] || return 0
  p=$(cat "$f")
  if kill -0 "$p" 2>/dev/null; then
    kill -- -"$p" 2>/dev/null || kill "$p" 2>/dev/null || true
    for i in $(seq 50); do kill -0 "$p" 2>/dev/null || break; sleep 0.2; done
    kill -9 -- -"$p" 2>/dev/null || kill -9 "$p" 2>/dev/null || true
  fi
  rm -f "$f"
}

stop() {
  for s in $SITES; do stop_pid "$RUN/fcgi-${s%%:*}.pid"; done
  stop_pid "$RUN/talk.pid"
  stop_pid "$RUN/smartbill.pid"
  if [ -f "$RUN/nginx.pid" ]; then
    nginx -c "$RUN/nginx.conf" -e "$RUN/nginx-error.log" -s quit 2>/dev/null || true
    for i in $(seq 50); do [ -f "$RUN/nginx.pid" ] || break; sleep 0.2; done
    stop_pid "$RUN/nginx.pid"
  fi
}

if [ "$1" = stop ]; then stop; echo "stopped"; exit 0; fi

PKGS="mono-devel mono-fastcgi-server4 nginx-light libmono-microsoft-web-infrastructure1.0-cil mariadb-server openssl curl"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PKGS >/dev/null
fi
dotnet build "$ROOT/tests/Tests.csproj" -nologo -v q
stop
mkdir -p "$RUN/tmp" "$RUN/logs/admin" "$RUN/logs/front" "$RUN/mail/admin" "$RUN/mail/front" "$RUN/files"
rm -f "$RUN"/mail/*/*.eml
rm -rf "$RUN/popbill"   # the Popbill stand-in's invoices (Popbill.Store) belong to the fresh database

# --- the SmartBill stand-in: answers SmartTaxView's status requests from stubs/SmartBill/data.json ---
SMARTBILLEXE=$ROOT/stubs/SmartBill/bin/Debug/net48/SmartBill.exe
setsid mono "$SMARTBILLEXE" $SMARTBILL "$ROOT/stubs/SmartBill/data.json" > "$RUN/smartbill.log" 2>&1 < /dev/null &
echo $! > "$RUN/smartbill.pid"

# --- MariaDB ---
if ! mysqladmin ping --silent >/dev/null 2>&1; then
  if [ ! -d /var/lib/mysql/mysql ]; then mariadb-install-db --user=mysql >/dev/null; fi
  service mariadb start >/dev/null 2>&1 || {
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    setsid mysqld_safe >/dev/null 2>&1 < /dev/null &
  }
  for i in $(seq 60); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 0.5; done
  mysqladmin ping --silent >/dev/null 2>&1 || { echo "MariaDB did not start" >&2; exit 1; }
fi
mysql -uroot <<SQL
DROP DATABASE IF EXISTS $DB;
DROP DATABASE IF EXISTS $MTS;
CREATE DATABASE $DB CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE DATABASE $MTS CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'garvedor'@'localhost' IDENTIFIED BY 'garvedor';
CREATE USER IF NOT EXISTS 'garvedor'@'127.0.0.1' IDENTIFIED BY 'garvedor';
GRANT ALL ON \`garvedor%\`.* TO 'garvedor'@'localhost', 'garvedor'@'127.0.0.1';
GRANT ALL ON \`mtsdb%\`.* TO 'garvedor'@'localhost', 'garvedor'@'127.0.0.1';
SQL
for f in schema seed; do
  if [ -f "$ROOT/db/$f.sql" ]; then mysql -uroot --default-character-set=utf8mb4 $DB < "$ROOT/db/$f.sql"; fi
done
if [ -f "$ROOT/db/mtsdb.sql" ]; then mysql -uroot --default-character-set=utf8mb4 $MTS < "$ROOT/db/mtsdb.sql"; fi

# --- the served site folders: bin/, App_Data and Global.asax of site/NAME, its Web.config pointed at
#     this run folder, databases and ports ---
for s in $SITES; do
  IFS=: read -r name port fport <<< "$s"
  d=$RUN/site-$name; rm -rf "$d"; mkdir -p "$d"
  for f in "$ROOT"/site/$name/*; do [ "$(basename "$f")" = Web.config ] || ln -s "$f" "$d/"; done
  ln -s "$RUN/files" "$d/Files"   # uploads (Model.Base.Files): one store for both sites
  sed -e "s#\"[^\"]*/run/\(logs\|mail\|popbill\|xpay\)/#\"$RUN/\1/#g" -e "s/Database=garvedor;/Database=$DB;/; s/Database=mtsdb;/Database=$MTS;/" \
      -e "s#127.0.0.1:8443#127.0.0.1:$((8443+10*SLOT))#g; s#127.0.0.1:8444#127.0.0.1:$((8444+10*SLOT))#g; s#127.0.0.1:8600/#127.0.0.1:$TALK/#g" \
      -e "s#127.0.0.1:8700\"#127.0.0.1:$SMARTBILL\"#g" "$ROOT/site/$name/Web.config" > "$d/Web.config"
done

# --- certificate and nginx ---
[ -f "$RUN/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -addext subjectAltName=IP:127.0.0.1 -keyout "$RUN/key.pem" -out "$RUN/cert.pem" 2>/dev/null
{
  if [ "$(id -u)" = 0 ]; then echo "user root;"; fi
  echo "worker_processes 1; pid $RUN/nginx.pid; error_log $RUN/nginx-error.log;"
  echo "events { worker_connections 256; }"
  echo "http {"
  echo "  access_log $RUN/nginx-access.log; client_max_body_size 100m;"
  echo "  client_body_temp_path $RUN/tmp/body; fastcgi_temp_path $RUN/tmp/fastcgi;"
  echo "  ssl_certificate $RUN/cert.pem; ssl_certificate_key $RUN/key.pem;"
  for s in $SITES; do
    IFS=: read -r name port fport <<< "$s"
    echo "  server {"
    echo "    listen 127.0.0.1:$port ssl; root $RUN/site-$name;"
    echo "    location / {"
    echo "      fastcgi_pass 127.0.0.1:$fport; include /etc/nginx/fastcgi_params;"
    echo "      fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;"
    echo "    }"
    echo "  }"
  done
  echo "}"
} > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -e "$RUN/nginx-error.log"

# --- the Alimtalk stand-in (appSetting talk), recording what it gets in talk.log (GET reads it); the
#     templates registered for the profile ---
rm -f "$RUN/talk.log"
setsid python3 "$ROOT/stubs/TalkServer/talk.py" $TALK "$RUN/talk.log" alarm,alimtalktest_001,encourage1,encourage7,encourage8,delivery1 > "$RUN/talk-server.log" 2>&1 < /dev/null &
echo $! > "$RUN/talk.pid"

# --- the two sites ---
export MONO_IOMAP=all
for s in $SITES; do
  IFS=: read -r name port fport <<< "$s"
  # Mono's HttpClient takes its proxy from http_proxy, not from Web.config's defaultProxy: the same SmartBill stand-in.
  http_proxy=http://127.0.0.1:$SMARTBILL no_proxy=127.0.0.1,localhost \
  setsid fastcgi-mono-server4 /applications=/:"$RUN/site-$name" /socket=tcp:127.0.0.1:$fport \
    > "$RUN/fcgi-$name.log" 2>&1 < /dev/null &
  echo $! > "$RUN/fcgi-$name.pid"
done

# --- wait until both answer (the first request compiles Global.asax: several seconds) ---
for s in $SITES; do
  IFS=: read -r name port fport <<< "$s"
  url=https://127.0.0.1:$port/FOCommon/IsAuth
  for i in $(seq 120); do
    code=$(curl -sk -o "$RUN/probe-$name.out" -w '%{http_code}' -X POST "$url" || true)
    case $code in 2??|3??) break ;; esac
    sleep 1
  done
  case $code in
    2??|3??) echo "$name up: $url -> $code ($(date +%T))" ;;
    *) echo "$name not answering ($code): see $RUN/probe-$name.out, $RUN/fcgi-$name.log" >&2; exit 1 ;;
  esac
done
curl -s -o /dev/null "http://127.0.0.1:$TALK/" || { echo "talk stand-in not answering: see $RUN/talk.log" >&2; exit 1; }
echo "talk stand-in up: http://127.0.0.1:$TALK/"
curl -s -o /dev/null "http://127.0.0.1:$SMARTBILL/" || { echo "SmartBill stand-in not answering: see $RUN/smartbill.log" >&2; exit 1; }
echo "SmartBill stand-in up: http://127.0.0.1:$SMARTBILL/"
