#!/bin/bash
# Starts Telravio: installs what is missing, starts MariaDB (loading the schema into a new
# database), builds, then starts the FastCGI server and nginx and prints the address.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete mariadb-server nginx-light mono-fastcgi-server4 locales; do
	dpkg -s $p >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
# The site and the tests run under LANG=en_US.UTF-8; without that locale Mono falls back to ASCII.
locale -a | grep -qix 'en_US.utf-\?8' || localedef -i en_US -c -f UTF-8 en_US.UTF-8
service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS telravio;
	CREATE USER IF NOT EXISTS 'u'@'localhost' IDENTIFIED BY 'telravio';
	CREATE USER IF NOT EXISTS 'u'@'127.0.0.1' IDENTIFIED BY 'telravio';
	GRANT ALL ON telravio.* TO 'u'@'localhost', 'u'@'127.0.0.1';"
mysql telravio -e "SELECT 1 FROM Users LIMIT 1" >/dev/null 2>&1 || mysql telravio < 001_TelravioCore/schema.sql
dotnet build Telravio.slnx -nologo -v q
bash 002_Telravio/start-site.sh
