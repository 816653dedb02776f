#!/bin/sh
# Sustituto del equipo Windows y de su red (ver README): corre el comando que recibe
# con EQUIPO (datos del equipo de muestra, por defecto stubs/equipo), con stubs/tools primero
# en PATH y dentro de una red propia: un espacio de red cuyo único adaptador es un cable (veth)
# con la puerta de enlace en el otro extremo, en un segundo espacio (el router, que responde
# al ping). "ip netns exec" vuelve a montar /sys, así Mono ve ese adaptador.
# Uso: stubs/equipo.sh comando [argumentos...]   (como root)
set -e
aqui=$(cd "$(dirname "$0")" && pwd)
export EQUIPO="${EQUIPO:-$aqui/equipo}"
export PATH="$aqui/tools:$PATH"
pc="equipo$$"; router="router$$"
trap 'ip netns del "$pc" 2>/dev/null; ip netns del "$router" 2>/dev/null' EXIT
trap 'exit 130' INT TERM
ip netns add "$pc"
ip netns add "$router"
ip -n "$pc" link add eth0 type veth peer name eth0 netns "$router"
ip -n "$pc" addr add 10.77.0.2/24 dev eth0
ip -n "$router" addr add 10.77.0.1/24 dev eth0
ip -n "$pc" link set lo up
ip -n "$pc" link set eth0 up
ip -n "$router" link set eth0 up
ip -n "$pc" route add default via 10.77.0.1
ip netns exec "$pc" "$@"
