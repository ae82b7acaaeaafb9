/*
 * Checks the lookup tables and session state that need no drive connection: model codes and names,
 * conditional model resolution, offline devices, the I/O point split and the shared scope address
 * maps. The session test changes the static AppSession and removes its handler in finally, so
 * later tests do not count its events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZensaVia.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void ModelCatalogueLooksUpCodesNamesAndCategories()
        {
            Assert.Equal("ZV-D2", DriveModelTable.Lookup(0x0202));
            Assert.Equal("ZV-S3", DriveModelTable.Lookup(0x0303));
            // For unknown input, the test expects defaults rather than exceptions: a null name,
            // code 0 for an unknown name, and one axis. It also expects code 0x0303 to be shared
            // by two candidate models.
            Assert.Null(DriveModelTable.Lookup(0x7777));
            Assert.Equal(new[] { "ZV-S1", "ZV-S3", "ZV-S3H" }, DriveModelTable.GetModelsByCategory()["单轴"]);
            Assert.Equal(0x0202, DriveModelTable.GetCodeByName("ZV-D2"));
            Assert.Equal(0, DriveModelTable.GetCodeByName("nope"));
            Assert.Equal(2, DriveModelTable.GetAxisNumber(0x0202));
            Assert.Equal(1, DriveModelTable.GetAxisNumber(0x7777));
            Assert.Equal(2, DriveModelTable.GetCandidates(0x0303).Count);
        }

        [Fact]
        public void ResolveTakesTheOnlyCandidateOrDecidesByConditionRegister()
        {
            var reads = new List<ushort>();
            // Builds a fake condition-register reader that returns one fixed word and logs each
            // address it is asked for, so the test can see whether Resolve read at all.
            Func<ushort, ushort, ushort[]> read(ushort value) => (a, c) => { reads.Add(a); return new[] { value }; };

            // A code with a single candidate resolves without any read, as the empty log below
            // shows.
            Assert.Equal("ZV-S1", DriveModelTable.Resolve(0x0101, read(0), out string err).Name);
            Assert.Empty(reads);
            // For the shared code 0x0303, the test expects one read of register 10, where word 2
            // selects ZV-S3H and word 1 selects ZV-S3.
            Assert.Equal("ZV-S3H", DriveModelTable.Resolve(0x0303, read(2), out err).Name);
            Assert.Equal(new ushort[] { 10 }, reads);
            Assert.Equal("ZV-S3", DriveModelTable.Resolve(0x0303, read(1), out err).Name);
            // A reader that returns null falls back to ZV-S3 without an error, while having no
            // reader at all is an error.
            Assert.Equal("ZV-S3", DriveModelTable.Resolve(0x0303, (a, c) => null, out err).Name);
            Assert.Null(err);
            Assert.Null(DriveModelTable.Resolve(0x0303, null, out err));
            Assert.Contains("未提供条件读取方式", err);
            Assert.Null(DriveModelTable.Resolve(0x7777, read(0), out err));
            Assert.Equal("未知驱动器型号 0x7777", err);
        }

        [Fact]
        public void OfflineDeviceTakesAxisCountFromCatalogueAndCanBeRemoved()
        {
            var manager = new DeviceManager();
            int raised = 0;
            manager.DeviceDisconnected += d => raised++;
            // The test expects AxisNumber to come from the catalog (2 for ZV-D2), and the device
            // to be listed in AllDevices but not in ConnectedDevices.
            DeviceContext device = manager.AddOfflineDevice(0x0202, "ZV-D2");
            Assert.Equal(2, device.AxisNumber);
            Assert.Same(device, manager.AllDevices.Single());
            Assert.Empty(manager.ConnectedDevices);
            // Removing the offline device is expected to clear OfflineDevice and raise
            // DeviceDisconnected once.
            manager.RemoveDevice(device);
            Assert.Empty(manager.AllDevices);
            Assert.Null(manager.OfflineDevice);
            Assert.Equal(1, raised);
        }

        private static ParameterDef Def(string address, string name)
        {
            return new ParameterDef { RegisterAddress = address, Name = name, ColumnOptions = new List<KeyValuePair<int, string>>() };
        }

        [Fact]
        public void IoCatalogueSplitsInputsAndOutputsAndJoinsLogicRows()
        {
            // The items are out of order and include an unrelated name, a logic row with no
            // matching input and a second group, P52. The expected result orders inputs by
            // address, pairs each "DIn 逻辑选择" row with its input, drops the rest and maps P52 to
            // axis 2.
            var profile = new DriveXmlProfile
            {
                ParameterGroups = new List<ParameterGroup>
                {
                    new ParameterGroup { GroupName = "P02", Items = new List<ParameterDef>
                    {
                        Def("P02.03", "DI2 逻辑选择"), Def("P02.32", "DO1"), Def("P02.00", "DI1"),
                        Def("P02.01", "DI1 逻辑选择"), Def("P02.02", "DI2"), Def("P02.60", "其他"),
                        Def("P02.07", "孤立逻辑"),
                    } },
                    new ParameterGroup { GroupName = "P52", Items = new List<ParameterDef> { Def("P52.00", "DI1") } },
                },
            };
            List<IoPointCatalog> catalogs = IoPointCatalogBuilder.LoadFrom(profile);

            IoPointCatalog axis1 = catalogs[0];
            Assert.Equal(1, axis1.AxisIndex);
            Assert.Equal(new[] { "P02.00", "P02.02" }, axis1.Inputs.Select(p => p.RegisterAddress));
            Assert.Equal(new[] { "P02.01", "P02.03" }, axis1.Inputs.Select(p => p.LogicRegisterAddress));
            Assert.Equal("DI2 逻辑选择", axis1.Inputs[1].LogicName);
            Assert.Equal("DO1", axis1.Outputs.Single().Name);
            // Outputs have no logic row in this data, so their logic address stays null.
            Assert.Null(axis1.Outputs[0].LogicRegisterAddress);
            Assert.Equal(2, catalogs[1].AxisIndex);
            Assert.Equal("P52.00", catalogs[1].Inputs.Single().RegisterAddress);

            // With no groups, every catalog that is returned must have empty input and output
            // lists.
            var empty = IoPointCatalogBuilder.LoadFrom(new DriveXmlProfile { ParameterGroups = new List<ParameterGroup>() });
            Assert.All(empty, c => { Assert.Empty(c.Inputs); Assert.Empty(c.Outputs); });
        }

        [Fact]
        public void ScopeAddressMapIsSharedPerModelCode()
        {
            // For is expected to keep one map per model code and return the same instance for a
            // repeated code; 4207 is the read address the test expects for 0x0101.
            ServoScopeAddressMap map = ServoScopeAddressTable.For(0x0101);
            Assert.Same(map, ServoScopeAddressTable.For(0x0101));
            Assert.NotSame(map, ServoScopeAddressTable.For(0x0202));
            Assert.Equal(4207, map.ReadAddress);
        }

        [Fact]
        public void SessionSignsInAndOutAndRaisesSessionChanged()
        {
            int changes = 0;
            Action onChange = () => changes++;
            AppSession.SessionChanged += onChange;
            try
            {
                // Role matching is expected to be case-sensitive: "Admin" gives admin rights and
                // "admin" does not. The two SignIn calls and the SignOut each raise
                // SessionChanged, three events in all.
                AppSession.SignIn(new UserInfo { Account = "a", Role = "Admin" });
                Assert.True(AppSession.IsAdmin);
                AppSession.SignIn(new UserInfo { Account = "b", Role = "admin" });
                Assert.True(AppSession.IsLoggedIn);
                Assert.False(AppSession.IsAdmin);
                AppSession.SignOut();
                Assert.False(AppSession.IsLoggedIn);
                Assert.Equal(3, changes);
            }
            finally
            {
                AppSession.SessionChanged -= onChange;
            }
        }
    }
}
