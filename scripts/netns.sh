# Sourced by the run and test scripts: a private network namespace with only loopback, where SSDP
# multicast stays on lo, and a fresh HOME and event log folder.
make_netns() {
  NETNS="$1"
  ip netns add "$NETNS"
  mkdir -p "/etc/netns/$NETNS"
  printf '127.0.0.1 localhost %s\n' "$(hostname)" > "/etc/netns/$NETNS/hosts"
  ip netns exec "$NETNS" ip link set lo up
  ip netns exec "$NETNS" ip route add 239.0.0.0/8 dev lo
}

drop_netns() {
  ip netns pids "$NETNS" 2>/dev/null | xargs -r kill 2>/dev/null || true
  ip netns del "$NETNS" 2>/dev/null || true
  rm -rf "/etc/netns/$NETNS"
}

# in_netns DIR COMMAND...: runs COMMAND in the namespace with HOME=DIR/home and the event log in DIR/eventlog.
in_netns() {
  local dir="$1"; shift
  mkdir -p "$dir/home" "$dir/eventlog"
  ip netns exec "$NETNS" env HOME="$dir/home" MONO_EVENTLOG_TYPE="local:$dir/eventlog" MONO_MANAGED_WATCHER=1 "$@"
}
