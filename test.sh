#!/bin/bash
# Builds every part and runs every test; exits non-zero on any failure.
set -e
cd "$(dirname "$0")"

dotnet build BackEnd.sln
dotnet test BackEnd.sln --no-build
