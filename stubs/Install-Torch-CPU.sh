#!/bin/sh
# Stand-in for Install-Torch-CPU.cmd of the real program, which downloads PyTorch for the processor
# into runtime. Here it is Debian's python3-torch, which runtime/ sees.
set -e
echo "PyTorch для процессора: пакет python3-torch"
DEBIAN_FRONTEND=noninteractive apt-get install -y python3-torch
