#!/bin/sh
# Stand-in for Install-Torch-CUDA.cmd of the real program, which downloads PyTorch with CUDA 12.8.
# No CUDA build of PyTorch is served for this machine.
echo "Сборки PyTorch с CUDA для этой машины нет: поставьте PYTORCH ДЛЯ ПРОЦЕССОРА."
exit 1
