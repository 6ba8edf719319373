#!/usr/bin/env bash
# Installs and starts MariaDB where needed, makes the database and the user that the App.config
# files name (localhost only), then runs the command it was given.
set -e
if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS orm_dapper;
    CREATE USER IF NOT EXISTS 'orm_dapper'@'localhost' IDENTIFIED BY 'orm_dapper_pw';
    GRANT ALL PRIVILEGES ON orm_dapper.* TO 'orm_dapper'@'localhost';"
exec "$@"
