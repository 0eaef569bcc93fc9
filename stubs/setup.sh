#!/usr/bin/env bash
# Stand-in setup: makes this machine look like the one the update agent expects, in stubs/run/.
#   bin/        the stand-in programs: installers, shutdown.exe, SeedMachine.exe
#   pki/        a test root (trusted for Mono with cert-sync --user), the signer "Obrotro Systems, Inc.",
#               a signer of another name, an untrusted root with its signer, and the localhost server certificate
#   files/      the signed stand-in installers that the controller stand-in serves over https
#   share/      a copy of the workstation setup, reached as a UNC path with MONO_IOMAP=all
#   schedules/  upgrades for the controller stand-in's --schedule, each with its package list signed
#   registry/   the registry (MONO_REGISTRY_PATH) seeded by SeedMachine.exe, and the key data file
# Usage: bash stubs/setup.sh [CONTROLLER-ADDRESS] [WS|TS] [SERVERVDI 0|1]; HTTPS_PORT sets the download port (8443).
set -euo pipefail
cd "$(dirname "$0")"
run=$PWD/run
https_port=${HTTPS_PORT:-8443}
rm -rf run && mkdir -p run/bin run/pki run/files/other-signer run/files/untrusted-signer run/share run/schedules
for program in programs/*.cs; do
  name=$(basename "${program%.cs}")
  [ "$name" = Shutdown ] && name=shutdown
  mcs -nologo -out:"run/bin/$name.exe" "$program"
done

cd run/pki
root() { openssl req -x509 -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.crt" -days 3650 -subj "/CN=$2" \
  -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null; }
# Bytes of a key's private exponent. Mono's RSA cannot use a key whose exponent is shorter than its
# modulus (about one key in 256): its HttpListener drops the handshake. Such a key is made again.
exponent_bytes() { openssl rsa -in "$1" -noout -text 2>/dev/null | sed -n '/^privateExponent:/,/^prime1:/p' | grep '^ ' | tr -d ' \n' | tr ':' '\n' | grep -c .; }
leaf() { # name, common name, issuer, extensions
  until openssl genrsa -out "$1.key" 2048 2>/dev/null && [ "$(exponent_bytes "$1.key")" -ge 256 ]; do :; done
  openssl req -new -key "$1.key" -out "$1.csr" -subj "/CN=$2/O=Stand-in" 2>/dev/null
  printf "$4" > "$1.ext"
  openssl x509 -req -in "$1.csr" -CA "$3.crt" -CAkey "$3.key" -CAcreateserial -out "$1.crt" -days 825 -extfile "$1.ext" 2>/dev/null
}
signing='basicConstraints=CA:FALSE\nkeyUsage=digitalSignature\nextendedKeyUsage=codeSigning\n'
root ca "Obrotro Stand-in Root $(date +%s%N)"
root untrusted-ca "Untrusted Stand-in Root $(date +%s%N)"
leaf signer "Obrotro Systems, Inc." ca "$signing"
leaf other-signer "Stand-in Other Signer" ca "$signing"
leaf untrusted-signer "Obrotro Systems, Inc." untrusted-ca "$signing"
leaf server localhost ca 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n'
openssl x509 -in server.crt -outform DER -out server.cer
openssl rsa -in server.key -outform PVK -pvk-none -out server.pvk 2>/dev/null
openssl pkcs12 -export -in signer.crt -inkey signer.key -out signer.pfx -passout pass:standin -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
cert-sync --user ca.crt >/dev/null
cd ../files

sign() { osslsigncode sign -certs "../pki/$1.crt" -key "../pki/$1.key" -in "$2" -out "$3" >/dev/null; }
for setup in VDAWorkstationSetup_2212.exe VDAServerSetup_2212.exe; do
  sign signer ../bin/VdaSetup.exe "$setup"
  sign other-signer ../bin/VdaSetup.exe "other-signer/$setup"
  sign untrusted-signer ../bin/VdaSetup.exe "untrusted-signer/$setup"
done
sign signer ../bin/SelfUpdate.exe Obrotro.UpdateServices.SelfUpdate.exe
sign signer ../bin/AgentMsi.exe ObrotroUpgradeAgent_x64.msi
cp VDAWorkstationSetup_2212.exe ../share/

thumbprint() { openssl x509 -in "../pki/$1.crt" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :; }
installer() { # package name, version, download path, signer[, hash]
  printf '{"PackageName":"%s","PackageVersion":"%s","PackageHash":"%s","DownloadPath":"%s","Thumbprint":"%s"}' \
    "$1" "$2" "${5:-$(sha256sum "$3" | cut -d' ' -f1)}" "$3" "$(thumbprint "$4")"
}
schedule() { # file, upgrade id, component type, release, signer, installers[, customer locations]
  local signature certificate
  signature=$(printf '%s' "$6" | openssl dgst -sha256 -sign "../pki/$5.key" | base64 -w0)
  certificate=$(openssl x509 -in "../pki/$5.crt" -outform DER | base64 -w0)
  printf '{"UpgradeId":"%s","ReleaseVersion":"%s","PublicKeyCert":"%s","ComponentType":"%s","Command":"/components VDA","DownloadLink":"https://localhost:%s/files","SASToken":"sv=2026-12-01&sig=standin-token","VDAPackageInfo":{"Installers":%s,"InstallerCustomerLocations":%s,"Signature":"%s"}}\n' \
    "$2" "$4" "$certificate" "$3" "$https_port" "$6" "${7:-null}" "$signature" > "../schedules/$1.json"
}
vda="[$(installer VDAWorkstationSetup_2212.exe 2212.0.0.0 VDAWorkstationSetup_2212.exe signer),$(installer VDAServerSetup_2212.exe 2212.0.0.0 VDAServerSetup_2212.exe signer)]"
unc=$(printf '%s' "$run/share/VDAWorkstationSetup_2212.exe" | sed 's|/|\\\\|g')
schedule vda vda-2212 UpdateAgentService 2212.0.0.0 signer "$vda"
schedule vda-unc vda-2212-unc UpdateAgentService 2212.0.0.0 signer "$vda" "{\"VdaServerUri\":null,\"VdaWorkstationUri\":\"\\\\$unc\"}"
schedule vda-current vda-2203 UpdateAgentService 2203.0.0.0 signer "$vda"
schedule selfupdate agent-745 PluginPack 7.45.0.0 signer \
  "[$(installer Obrotro.UpdateServices.SelfUpdate.exe 7.45.0.0 Obrotro.UpdateServices.SelfUpdate.exe signer),$(installer ObrotroUpgradeAgent_x64.msi 7.45.0.0 ObrotroUpgradeAgent_x64.msi signer)]"
schedule cert-untrusted vda-untrusted UpdateAgentService 2212.0.0.0 untrusted-signer "$vda"
schedule cert-subject vda-subject UpdateAgentService 2212.0.0.0 other-signer "$vda"
schedule bad-hash vda-bad-hash UpdateAgentService 2212.0.0.0 signer \
  "[$(installer VDAWorkstationSetup_2212.exe 2212.0.0.0 VDAWorkstationSetup_2212.exe signer "$(sha256sum Obrotro.UpdateServices.SelfUpdate.exe | cut -d' ' -f1)")]"
# The package list altered after signing: one version no longer matches the signature.
sed 's/"PackageVersion":"2212.0.0.0"/"PackageVersion":"2212.0.0.9"/' ../schedules/vda.json | sed 's/"UpgradeId":"vda-2212"/"UpgradeId":"vda-tampered"/' > ../schedules/tampered.json

cd "$run"
MONO_REGISTRY_PATH=$run/registry mono bin/SeedMachine.exe "${1:-http://localhost:8080/}" "${2:-WS}" "${3:-0}"
echo "Stand-in setup done in $run"
