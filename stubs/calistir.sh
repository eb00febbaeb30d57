#!/usr/bin/env bash
# Başlatıcıyı bu makinede uçtan uca çalıştırır: derler, örnek oyunu paketler, paket çıktısını ve örnek
# haber/kanal dosyalarını python3 -m http.server ile 127.0.0.1:8765'te sunar, oyun sunucusu taklidini
# (127.0.0.1:8766) açar, kurulumun bıraktığı gibi bir kurulum klasörü hazırlar ve başlatıcıyı orada açar.
# Başlatıcı kapanınca taklitler durdurulur. Kurulum klasörü çalıştırmalar arasında kalır.
set -euo pipefail
kok="$(cd "$(dirname "$0")/.." && pwd)"
is="${ZALDATIX_IS:-/tmp/zaldatix}"
kurulum="${ZALDATIX_KURULUM:-$is/kurulum}"
export ZALDATIX_KISAYOL_KLASORU="${ZALDATIX_KISAYOL_KLASORU:-$is/kisayollar}"
export ZALDATIX_KANAL_ADRESI="127.0.0.1"

dotnet build "$kok/RalraVan.sln" -v q -nologo
exe="$kok/src/bin/Debug/net48/RalraVan.exe"

rm -rf "$is/sunucu"
mono "$exe" --paketle "$kok/stubs/ornek_oyun" "$is/sunucu"
cp "$kok/stubs/haberler.json" "$kok/stubs/sunucular.json" "$is/sunucu/"

python3 -m http.server 8765 --bind 127.0.0.1 --directory "$is/sunucu" >"$is/http.log" 2>&1 &
http=$!
python3 "$kok/stubs/oyun_sunucusu.py" 8766 42 8 500 &
oyun=$!
trap 'kill $http $oyun 2>/dev/null || true' EXIT

mkdir -p "$kurulum/.zaldatix_yama"
cp "$exe" "$kurulum/RalraVan.exe"
[ -f "$kurulum/guncelleme.json" ] || echo '{"adres": "http://127.0.0.1:8765/"}' >"$kurulum/guncelleme.json"
sleep 1
cd "$kurulum"
mono RalraVan.exe
