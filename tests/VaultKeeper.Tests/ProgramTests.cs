/*
 * Exercises the program's start modes inside a StubMachine: the start script's --selftest run as a
 * child process, and the open-vault window mounting saved vaults through AppServices.Engine. It
 * also covers the UnmountAll call that --close makes, and installing VeraCrypt from the package
 * found beside the exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using VaultKeeper.Engine;
using Xunit;

namespace VaultKeeper.Tests
{
    // The start's modes: --selftest, the 打开保险箱 window, --close and the VeraCrypt install.
    public class ProgramTests
    {
        [Fact]
        public void Start_selftest_passes_its_whole_chain()
        {
            using (StubMachine m = new StubMachine(true))
            {
                // Runs the start script under bash with VK_RUN set to the run folder. Stdout is
                // read to the end before WaitForExit, and on a nonzero exit the whole output
                // becomes the failure message.
                ProcessStartInfo psi = new ProcessStartInfo("bash", "'" + Path.Combine(StubMachine.Stubs, "start") + "' --selftest");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.EnvironmentVariables["VK_RUN"] = m.Root;
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.True(p.ExitCode == 0, output);
                    Assert.Contains("[结果] 自检通过。", output);
                }
            }
        }

        [Fact]
        public void Open_window_mounts_each_saved_vault_and_close_unmounts_them()
        {
            using (StubMachine m = new StubMachine(true))
            {
                AppServices.Engine = new VaultEngine();
                List<ContainerSpec> specs = new List<ContainerSpec>();
                foreach (string name in new[] { "docs", "photos" })
                {
                    ContainerSpec spec = EngineTests.Spec(EngineTests.MakeFolder(m.Root, name), Path.Combine(m.Root, name + ".hc"), true);
                    Assert.True(AppServices.Engine.Migrate(spec, EngineTests.Password, null));
                    specs.Add(spec);
                }
                string config = Path.Combine(m.Root, "VaultKeeper", "vaults.json");
                // The specs are saved and loaded back, so the window gets them in file order:
                // docs, then photos.
                ConfigStore.Save(config, specs);

                using (OpenVaultForm form = new OpenVaultForm(ConfigStore.Load(config)))
                {
                    Assert.Equal("docs", form.lvVaults.Items[0].Text);
                    // A wrong password comes first. The second row's status must show the mount
                    // failure, and afterwards no letter may be mounted.
                    form.txtPwd.Text = "wrong";
                    form.OpenClick(null, EventArgs.Empty);
                    Assert.Contains("挂载失败", form.lvVaults.Items[1].SubItems[2].Text);
                    Assert.Empty(EngineTests.MountedLetters());

                    form.txtPwd.Text = EngineTests.Password;
                    // With the right password the rows get V: and W: in list order.
                    form.OpenClick(null, EventArgs.Empty);
                    Assert.Equal("已打开：V: 盘", form.lvVaults.Items[0].SubItems[2].Text);
                    Assert.Equal("已打开：W: 盘", form.lvVaults.Items[1].SubItems[2].Text);
                }
                // The volumes stay mounted after the form is disposed, which is why W: can still
                // be read outside the using block.
                Assert.Equal("alpha photos", File.ReadAllText(Path.Combine(@"W:\", @"VaultData\photos", "a.txt")));

                // What --close does.
                TextSink sink = new TextSink();
                AppServices.Engine.UnmountAll(sink);
                // Both volumes opened by the window must be counted by the unmount.
                Assert.Contains("已卸载 2 个卷", sink.Text);
                Assert.Empty(EngineTests.MountedLetters());
            }
        }

        [Fact]
        public void Install_puts_VeraCrypt_in_place_from_the_package_beside_the_exe()
        {
            using (StubMachine m = new StubMachine(false))
            {
                // Under StubMachine(false) nothing is installed yet. FindMsi must locate the
                // package by its file name, Install must return 0, and WaitUntilInstalled must see
                // the result within 5000 ms.
                Assert.False(VeraCryptInstaller.IsInstalled());
                string msi = VeraCryptInstaller.FindMsi();
                Assert.Equal("VeraCrypt_Setup_x64_1.26.7.msi", Path.GetFileName(msi));

                Assert.Equal(0, VeraCryptInstaller.Install(msi, null));
                Assert.True(VeraCryptInstaller.WaitUntilInstalled(5000));
            }
        }
    }
}
