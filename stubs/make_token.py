#!/usr/bin/env python3
# Stand-in for the identity service, which is not rebuilt here: prints an HS256 bearer token signed
# with the symmetric key that BearerTokenValidationParametersConfiguration names.
# usage: make_token.py KEY SUBJECT [SCOPE ...]
import base64, hashlib, hmac, json, sys, time

def part(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()

key, subject, scopes = sys.argv[1], sys.argv[2], sys.argv[3:]
claims = {"sub": subject, "iss": "example-identity", "exp": int(time.time()) + 3600}
if scopes:
    claims["scope"] = " ".join(scopes)
unsigned = part(json.dumps({"alg": "HS256", "typ": "JWT"}).encode()) + "." + part(json.dumps(claims).encode())
print(unsigned + "." + part(hmac.new(key.encode(), unsigned.encode(), hashlib.sha256).digest()))
