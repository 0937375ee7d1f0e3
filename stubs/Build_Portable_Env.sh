#!/bin/sh
# Stand-in for Build_Portable_Env.cmd of the real program, which downloads a Python of its own,
# PyTorch and the libraries into runtime. Here runtime/ is a venv of Debian's python3 that sees the
# system's packages: python3-pil, python3-numpy, python3-opencv, python3-openpyxl.
set -e
cd "$(dirname "$0")"
echo "Окружение: runtime из $(/usr/bin/python3 --version)"
rm -rf runtime
/usr/bin/python3 -m venv --system-site-packages --without-pip runtime
runtime/bin/python3 system_core/engine.py doctor
echo "Окружение готово"
