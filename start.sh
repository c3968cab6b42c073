#!/usr/bin/env bash
# 启动收钱快报：需要时构建，构建 user32 替身并放进 LD_LIBRARY_PATH，再用 mono 运行（需要显示器，这里用 Xvfb）。
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
[ stubs/bin/libuser32.so -nt stubs/user32.c ] || cc -shared -fPIC -o stubs/bin/libuser32.so stubs/user32.c
dotnet build 收钱快报 -nologo -v q -clp:ErrorsOnly
LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono 收钱快报/bin/Debug/net48/收钱快报.exe "$@"
