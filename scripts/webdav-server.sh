#!/usr/bin/env bash
# Serves a fresh folder over WebDAV for the tests and the example: Apache httpd from Debian's
# packages (apache2, apache2-utils) with mod_dav and Basic authentication, on 127.0.0.1.
#   scripts/webdav-server.sh start          starts it and prints its URL and users
#   scripts/webdav-server.sh stop           stops it
#   scripts/webdav-server.sh run CMD...     starts it, runs CMD with the WEBDAV_* variables set,
#                                           stops it, and exits with CMD's status
# WEBDAV_PORT (default 8089) and WEBDAV_DIR (default /tmp/mivolix-webdav) choose the port and the
# folder that holds the configuration, the logs and the served tree.
set -euo pipefail

port=${WEBDAV_PORT:-8089}
dir=${WEBDAV_DIR:-/tmp/mivolix-webdav}
modules=/usr/lib/apache2/modules

export WEBDAV_URL="http://127.0.0.1:$port/scans/"
export WEBDAV_ROOT="$dir/www/scans"
export WEBDAV_USER=scanner WEBDAV_PASSWORD=scan-pass
export WEBDAV_DOMAIN_USER='OFFICE\clerk' WEBDAV_DOMAIN_PASSWORD=clerk-pass

stop() {
    [ -f "$dir/httpd.pid" ] || return 0
    local pid
    pid=$(cat "$dir/httpd.pid")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
}

start() {
    stop
    rm -rf "$dir"
    mkdir -p "$WEBDAV_ROOT" "$dir/lock"
    chmod 755 "$dir"
    htpasswd -bcB "$dir/htpasswd" "$WEBDAV_USER" "$WEBDAV_PASSWORD" 2>/dev/null
    htpasswd -bB "$dir/htpasswd" "$WEBDAV_DOMAIN_USER" "$WEBDAV_DOMAIN_PASSWORD" 2>/dev/null
    # Started as root, Apache serves as www-data, which must be able to write the served tree.
    local user group
    user=$(id -un) group=$(id -gn)
    if [ "$(id -u)" = 0 ]; then
        user=www-data group=www-data
        chown -R www-data:www-data "$dir/www" "$dir/lock"
    fi
    cat > "$dir/httpd.conf" <<CONF
ServerRoot $dir
ServerName 127.0.0.1
Listen 127.0.0.1:$port
PidFile $dir/httpd.pid
DefaultRuntimeDir $dir
ErrorLog $dir/error.log
User $user
Group $group
LoadModule mpm_event_module $modules/mod_mpm_event.so
LoadModule authn_core_module $modules/mod_authn_core.so
LoadModule authn_file_module $modules/mod_authn_file.so
LoadModule authz_core_module $modules/mod_authz_core.so
LoadModule authz_user_module $modules/mod_authz_user.so
LoadModule auth_basic_module $modules/mod_auth_basic.so
LoadModule dav_module $modules/mod_dav.so
LoadModule dav_fs_module $modules/mod_dav_fs.so
DavLockDB $dir/lock/DavLock
DocumentRoot $dir/www
<Directory $dir/www>
    Dav On
    AuthType Basic
    AuthName WebDAV
    AuthUserFile $dir/htpasswd
    Require valid-user
</Directory>
CONF
    /usr/sbin/apache2 -f "$dir/httpd.conf" -k start
    for _ in $(seq 50); do [ -f "$dir/httpd.pid" ] && break; sleep 0.1; done
    [ -f "$dir/httpd.pid" ] || { cat "$dir/error.log" >&2; exit 1; }
}

case "${1:-}" in
    start)
        start
        echo "WebDAV folder $WEBDAV_URL (served from $WEBDAV_ROOT)"
        echo "users: $WEBDAV_USER / $WEBDAV_PASSWORD and $WEBDAV_DOMAIN_USER / $WEBDAV_DOMAIN_PASSWORD"
        ;;
    stop)
        stop
        ;;
    run)
        shift
        start
        status=0
        "$@" || status=$?
        stop
        exit $status
        ;;
    *)
        echo "usage: $0 start|stop|run COMMAND..." >&2
        exit 2
        ;;
esac
