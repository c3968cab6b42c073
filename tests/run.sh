#!/usr/bin/env bash
# 构建全部并运行所有测试：bash tests/run.sh（需要 mono 与 xvfb；窗口测试在 Xvfb 中运行）
set -e
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
cc -shared -fPIC -o stubs/bin/libuser32.so stubs/user32.c
dotnet build tests/ShouqianKuaibao.Tests -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/ShouqianKuaibao.Tests/bin/Debug/net48/ShouqianKuaibao.Tests.dll "$@"
