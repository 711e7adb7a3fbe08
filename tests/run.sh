#!/usr/bin/env bash
# Builds CleanSPMC, runs it under Mono on a small file registry and checks its exit code, output and what it wrote back.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q || exit 1
export MONO_REGISTRY_PATH=$(mktemp -d)
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
class=$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/class
pass=0 fail=0
check() { if [ "$2" = "$3" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1: got '$2', want '$3'"; fi; }
# lay KEY CLASSNAME [FILTER...]: a class key, with UpperFilters when filters are given
lay() {
  local v="<value name=\"\" type=\"string\">$2</value>" f
  if [ $# -gt 2 ]; then
    v+='<value name="UpperFilters" type="string-array">'
    for f in "${@:3}"; do v+="<string>$f</string>"; done
    v+='</value>'
  fi
  mkdir -p "$class/$1"; echo "<values>$v</values>" > "$class/$1/values.xml"
}
filters() { grep -o '<string>[^<]*' "$class/$1/values.xml" | cut -c9- | paste -sd' '; }

lay {4d36e978-e325-11ce-bfc1-08002be10318} Ports serenum hhdspmc bthfilter
lay {4d36e96d-e325-11ce-bfc1-08002be10318} Modem HHDSPMC modemflt HhdSpmc
lay {4d36e96b-e325-11ce-bfc1-08002be10318} Keyboard kbdclass
lay {4d36e97d-e325-11ce-bfc1-08002be10318} System
cp -r "$class" "$MONO_REGISTRY_PATH/before"

out=$(mono bin/Debug/net48/CleanSPMC.exe); rc=$?
check "first run exit code" "$rc" 1
check "banner" "$(head -n 1 <<< "$out")" "CleanSPMC v1.0 by Alex Example"
check "classes with UpperFilters" "$(grep '^UpperFilter found for' <<< "$out" | cut -d' ' -f4 | sort | paste -sd' ')" "Keyboard Modem Ports"
check "filters removed" "$(grep -c '^>> hhdspmc filter removed successfully$' <<< "$out")" 2
check "other filters kept in order" "$(filters {4d36e978-e325-11ce-bfc1-08002be10318})" "serenum bthfilter"
check "hhdspmc twice, any case" "$(filters {4d36e96d-e325-11ce-bfc1-08002be10318})" "modemflt"
for k in {4d36e96b-e325-11ce-bfc1-08002be10318} {4d36e97d-e325-11ce-bfc1-08002be10318}; do
  check "$k left as it was" "$(cmp -s "$class/$k/values.xml" "$MONO_REGISTRY_PATH/before/$k/values.xml" && echo same)" same
done

out=$(mono bin/Debug/net48/CleanSPMC.exe); rc=$?
check "second run exit code" "$rc" 0
check "second run finds nothing" "$(grep -c '^>> hhdspmc' <<< "$out")" 0

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
