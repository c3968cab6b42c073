/*
 * Entry point that hooks assembly resolve and load events on the current domain, then hands the
 * command-line arguments to 启动.运行.
 */
using System;

namespace 收钱快报 {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // These handlers are attached before 运行 so that assembly lookups failing during
            // startup already reach 启动's resolver.
            AppDomain.CurrentDomain.AssemblyResolve += 启动.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
            启动.运行(args);
        }

        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
        }
    }
}
