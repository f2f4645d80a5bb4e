-- Stand-in XMPP server for 001_XMPPHelper: Debian's prosody on 127.0.0.1:5222, plain text, no TLS.
-- The run's own folder comes from the environment: PROSODY_RUN=DIR prosody -F --config THIS_FILE
data_path = ENV_PROSODY_RUN
pidfile = ENV_PROSODY_RUN .. "/prosody.pid"
log = { info = ENV_PROSODY_RUN .. "/prosody.log" }
certificates = ENV_PROSODY_RUN
run_as_root = true

modules_enabled = { "roster", "saslauth", "posix" }
c2s_interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
s2s_ports = { }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"

VirtualHost "localhost"
