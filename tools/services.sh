#!/usr/bin/env bash
# Installs (Debian) and starts what the program and its tests use, all on loopback:
# MariaDB (user power/power), Mosquitto (1883), Xvfb (:99). Run as root.
set -e
need=""
command -v mono >/dev/null || need="$need mono-complete"
command -v mysqld >/dev/null || [ -x /usr/sbin/mariadbd ] || need="$need mariadb-server"
command -v mosquitto >/dev/null || [ -x /usr/sbin/mosquitto ] || need="$need mosquitto mosquitto-clients"
command -v Xvfb >/dev/null || need="$need xvfb"
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
if ! mysqladmin ping >/dev/null 2>&1; then
  (service mariadb start || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)) >/dev/null 2>&1
  for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE USER IF NOT EXISTS 'power'@'localhost' IDENTIFIED BY 'power'; GRANT ALL ON *.* TO 'power'@'localhost'; FLUSH PRIVILEGES;"
if ! (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null; then
  /usr/sbin/mosquitto -d -p 1883 2>/dev/null || mosquitto -d -p 1883
fi
# a socket left by an Xvfb that has ended is not a display: ask it
if ! python3 -c 'import socket; socket.socket(socket.AF_UNIX).connect("/tmp/.X11-unix/X99")' 2>/dev/null; then
  rm -f /tmp/.X11-unix/X99 /tmp/.X99-lock
  (Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &)
  for i in $(seq 30); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 1; done
fi
