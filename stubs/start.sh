#!/usr/bin/env bash
# 启动脚本：编译，在给定的文件夹上启动网盘替身 stubs/NetDisk，
# 把编译出的程序的 NetDiskUrl 指向它，再运行程序。
# 用法：bash stubs/start.sh <文件夹> [端口，默认 8080]
set -eu
folder=$(realpath "$1")
port=${2:-8080}
cd "$(dirname "$0")/.."
dotnet build src/BDBatchReName.VNext -v q -nologo
dotnet build stubs/NetDisk -v q -nologo
out=src/BDBatchReName.VNext/bin/Debug/net48
sed -i "s#key=\"NetDiskUrl\" value=\"[^\"]*\"#key=\"NetDiskUrl\" value=\"http://127.0.0.1:$port\"#" "$out/BDBatchReName.exe.config"
mono stubs/NetDisk/bin/Debug/net48/NetDisk.exe "$folder" "http://127.0.0.1:$port/" &
trap 'kill $!' EXIT
sleep 1
cd "$out" && mono BDBatchReName.exe
