#!/usr/bin/env bash
# Installs what is missing, builds, and starts all that the site needs:
# MariaDB with the Sirius schema, the SQL Server stand-in, and the site (fastcgi-mono-server4 behind nginx)
# at http://127.0.0.1:8080/
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

packages="mono-complete mono-fastcgi-server4 nginx-light mariadb-server"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update || true
    DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout=600 install -y $packages
fi
npm install --no-audit --no-fund
dotnet build src/BelmeRel.csproj
dotnet build stubs/SqlServer/SqlServer.csproj

service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS Sirius;
    CREATE USER IF NOT EXISTS 'sirius'@'%' IDENTIFIED BY 'sirius';
    GRANT ALL ON Sirius.* TO 'sirius'@'%';"
mariadb Sirius < src/Sirius.sql

mkdir -p .run
# what an earlier start left running, from this checkout or another
pkill -f SqlServer.dll || true
pkill -f fastcgi-mono-server4.exe || true
sleep 1
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > .run/sqlserver.log 2>&1 &
nohup fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > .run/site.log 2>&1 &

cat > /etc/nginx/conf.d/belmerel.conf <<CONF
server {
    listen 127.0.0.1:8080;
    root $root/src;
    location = / {
        return 302 /Default.aspx;
    }
    location /Scripts/ {
        alias $root/node_modules/;
    }
    location / {
        fastcgi_pass 127.0.0.1:9000;
        include /etc/nginx/fastcgi_params;
        fastcgi_param PATH_INFO "";
        fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
}
CONF
nginx -t
nginx -s reload 2> /dev/null || nginx
echo "The site is at http://127.0.0.1:8080/"
