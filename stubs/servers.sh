#!/usr/bin/env bash
# Starts, on loopback ports under one folder, the real servers (Debian's packages, installed by .ci/run)
# that PelreRex's jobs reach: SMTP (aiosmtpd), FTP/FTPS (pyftpdlib), SFTP (openssh-server), POP3/IMAP
# (dovecot). Installs nothing.
#   stubs/servers.sh DIR        start them (stopping any left running under DIR), print ports and users
#   stubs/servers.sh stop DIR   stop them
# As root the mail and SFTP user is the system user "pelrerex" (made here), password "parola123";
# otherwise it is the current user, and SFTP takes the key only. Ports may be changed through the
# environment (SMTP_PORT ...). The FTPS certificate is signed by stubs/WebServices' CA, which the system
# trusts once README's steps have run.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
py=/usr/bin/python3
: "${SMTP_PORT:=2525}" "${FTP_PORT:=2121}" "${FTP_PASV:=30000-30009}" "${SFTP_PORT:=2222}"
: "${POP3_PORT:=1110}" "${IMAP_PORT:=1143}"
password=parola123
ports=("$SMTP_PORT" "$FTP_PORT" "$SFTP_PORT" "$POP3_PORT" "$IMAP_PORT")
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

stop() {
  local d=$1 f
  [ -f "$d/run/dovecot.conf" ] && dovecot -c "$d/run/dovecot.conf" stop 2>/dev/null || true
  for f in "$d"/run/*.pid; do
    [ -f "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null || true
    rm -f "$f"
  done
}

if [ "${1:-}" = stop ]; then
  stop "$(cd "${2:?usage: servers.sh stop DIR}" && pwd)"
  exit 0
fi
mkdir -p "${1:?usage: servers.sh DIR | servers.sh stop DIR}"
dir=$(cd "$1" && pwd)
stop "$dir"
for port in "${ports[@]}"; do
  for i in $(seq 30); do listening "$port" || break; sleep 0.1; done
  [ "$i" -lt 30 ] || { echo "servers.sh: port $port is taken (servers under another folder? stop them first)" >&2; exit 1; }
done
mkdir -p "$dir"/{run,log,tls,ftp,sftp,keys,mail/sent/{new,cur,tmp}}
chmod 755 "$dir"

if [ "$(id -u)" = 0 ]; then
  user=pelrerex
  id "$user" >/dev/null 2>&1 || useradd --system --no-create-home --home-dir /nonexistent --shell /usr/sbin/nologin "$user"
  echo "$user:$password" | chpasswd
  mkdir -p /run/sshd
else
  user=$(id -un)
fi
uid=$(id -u "$user") gid=$(id -g "$user")

# FTPS certificate for 127.0.0.1 and localhost, signed by the WebServices CA (made if missing).
ca_dir=${XDG_DATA_HOME:-$HOME/.local/share}/WebServices
[ -f "$ca_dir/ca.key" ] || dotnet run --project "$here/WebServices" -- ca --ca "$ca_dir" >/dev/null
if [ ! -f "$dir/tls/server.crt" ]; then
  openssl req -new -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -subj /CN=localhost \
    -keyout "$dir/tls/server.key" -out "$dir/tls/server.csr" 2>/dev/null
  openssl x509 -req -in "$dir/tls/server.csr" -CA "$ca_dir/ca.crt" -CAkey "$ca_dir/ca.key" -set_serial "0x$(openssl rand -hex 8)" \
    -days 825 -out "$dir/tls/server.crt" -extfile <(printf '%s\n' "subjectAltName=IP:127.0.0.1,DNS:localhost" \
    "basicConstraints=CA:FALSE" "keyUsage=digitalSignature" "extendedKeyUsage=serverAuth") 2>/dev/null
fi

# SMTP: keeps every message it accepts in the Maildir mail/sent (X-MailFrom, X-RcptTo headers added);
# AUTH PLAIN/LOGIN without TLS, optional; a recipient in a *.invalid domain is refused (550).
cat > "$dir/run/smtpd.py" <<'EOF'
import sys, threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword
port, maildir, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3].encode(), sys.argv[4].encode()
class Handler(Mailbox):
    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        if address.rpartition('@')[2].lower().rstrip('.').endswith('invalid'):
            return '550 5.1.2 Domain not found: ' + address
        envelope.rcpt_tos.append(address)
        return '250 OK'
def auth(server, session, envelope, mechanism, data):
    return AuthResult(success=isinstance(data, LoginPassword) and data.login == user and data.password == password, handled=False)
Controller(Handler(maildir), hostname='127.0.0.1', port=port, authenticator=auth, auth_require_tls=False, enable_SMTPUTF8=True).start()
threading.Event().wait()
EOF
nohup "$py" "$dir/run/smtpd.py" "$SMTP_PORT" "$dir/mail/sent" "$user" "$password" >"$dir/log/smtp.log" 2>&1 &
echo $! > "$dir/run/smtp.pid"

# FTP with optional explicit TLS (AUTH TLS), root ftp/, passive ports FTP_PASV.
cat > "$dir/run/ftpd.py" <<'EOF'
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer
port, root, user, password, cert, key, pasv = sys.argv[1:8]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm='elradfmwMT')
TLS_FTPHandler.authorizer, TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = authorizer, cert, key
low, high = map(int, pasv.split('-'))
TLS_FTPHandler.passive_ports = range(low, high + 1)
FTPServer(('127.0.0.1', int(port)), TLS_FTPHandler).serve_forever()
EOF
nohup "$py" "$dir/run/ftpd.py" "$FTP_PORT" "$dir/ftp" "$user" "$password" "$dir/tls/server.crt" "$dir/tls/server.key" "$FTP_PASV" \
  >"$dir/log/ftp.log" 2>&1 &
echo $! > "$dir/run/ftp.pid"

# SFTP: sshd with internal-sftp only, no chroot (paths are this machine's), password and key.
[ -f "$dir/run/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/run/ssh_host_ed25519_key"
[ -f "$dir/keys/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C "$user" -f "$dir/keys/id_ed25519"
[ -f "$dir/keys/id_ed25519_parola" ] || ssh-keygen -q -t ed25519 -N "$password" -C "$user" -f "$dir/keys/id_ed25519_parola"
cat "$dir"/keys/*.pub > "$dir/run/authorized_keys"
[ "$user" = pelrerex ] && chown "$user:$gid" "$dir/sftp"
auth_password=no; [ "$(id -u)" = 0 ] && auth_password=yes
cat > "$dir/run/sshd_config" <<EOF
Port $SFTP_PORT
ListenAddress 127.0.0.1
HostKey $dir/run/ssh_host_ed25519_key
PidFile $dir/run/sshd.pid
AuthorizedKeysFile $dir/run/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication $auth_password
KbdInteractiveAuthentication no
PermitRootLogin no
AllowUsers $user
Subsystem sftp internal-sftp
ForceCommand internal-sftp
EOF
/usr/sbin/sshd -f "$dir/run/sshd_config" -E "$dir/log/sshd.log"

# POP3/IMAP without TLS: MailKit checks revocation, and no CRL is published here, so a STARTTLS it
# would take up fails. dovecot with a passwd-file user, Maildir mail/<user>; a login's domain part is
# dropped (pelrerex@firma.ro logs in as pelrerex).
mkdir -p "$dir/mail/$user"/{new,cur,tmp} "$dir/run/dovecot"
[ "$(id -u)" = 0 ] && chown -R "$user:$gid" "$dir/mail/$user"
echo "$user:{PLAIN}$password:$uid:$gid::$dir/mail/$user" > "$dir/run/dovecot.passwd"
{
  [ "$(id -u)" = 0 ] || printf 'default_login_user = %s\ndefault_internal_user = %s\ndefault_internal_group = %s\n' "$user" "$user" "$(id -gn)"
  cat <<EOF
base_dir = $dir/run/dovecot
state_dir = $dir/run/dovecot
log_path = $dir/log/dovecot.log
protocols = pop3 imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_username_format = %Ln
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = scheme=PLAIN $dir/run/dovecot.passwd
}
userdb {
  driver = passwd-file
  args = $dir/run/dovecot.passwd
}
mail_location = maildir:~
pop3_uidl_format = %08Xu%08Xv
service anvil {
  chroot =
}
service pop3-login {
  chroot =
  inet_listener pop3 {
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
service imap-login {
  chroot =
  inet_listener imap {
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
EOF
} > "$dir/run/dovecot.conf"
dovecot -c "$dir/run/dovecot.conf"

for port in "${ports[@]}"; do
  for i in $(seq 100); do listening "$port" && break; sleep 0.1; done
  [ "$i" -lt 100 ] || { echo "servers.sh: nothing listens on $port; see $dir/log" >&2; exit 1; }
done
keypw=""; [ "$(id -u)" = 0 ] || keypw=" (no password login when not root)"
cat <<EOF
user $user, password $password (SMTP AUTH, FTP, SFTP, POP3/IMAP)$keypw
SMTP      127.0.0.1:$SMTP_PORT       received mail: $dir/mail/sent (Maildir)
FTP/FTPS  127.0.0.1:$FTP_PORT       explicit TLS optional, passive $FTP_PASV, root $dir/ftp
SFTP      127.0.0.1:$SFTP_PORT       paths are this machine's (e.g. sftp://127.0.0.1:$SFTP_PORT$dir/sftp); keys $dir/keys/id_ed25519 (no passphrase), id_ed25519_parola (passphrase $password)
POP3      127.0.0.1:$POP3_PORT, IMAP 127.0.0.1:$IMAP_PORT (no TLS)  mailbox $dir/mail/$user (Maildir)
FTPS cert $dir/tls/server.crt, signed by $ca_dir/ca.crt
stop:     $here/servers.sh stop $dir
EOF
