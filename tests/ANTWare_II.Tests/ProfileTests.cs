/*
 * Exercises XML persistence of channel and device profiles, each test working in a fresh temporary
 * folder that Dispose deletes. A single channel profile must save and load with every public field
 * intact, and must refuse a file that holds a device list instead. The default search timeout
 * depends on the device's low-priority search capability. A multi-device file must read back to
 * the same XElement text as was written, and loading fails with a fixed message when the file is
 * missing or has no devices.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using ANT_Managed_Library;
using ANTWare_II.Profiles;
using Xunit;

public class ProfileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own randomly named folder
    /// under the temp path and tests don't share files.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        // Recursive delete removes the saved XML files together with the folder.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Every public field is moved away from what a new ChannelProfile holds, and the flag fields
    /// combine two bits, so the round trip can tell a saved value from a kept default.
    /// </summary>
    private static ChannelProfile changedProfile()
    {
        return new ChannelProfile
        {
            channelType = ANT_ReferenceLibrary.ChannelType.ADV_Shared_0x20 | ANT_ReferenceLibrary.ChannelType.ADV_TxRx_Only_0x40,
            channelTypeExt = ANT_ReferenceLibrary.ChannelTypeExtended.ADV_AlwaysSearch_0x01 | ANT_ReferenceLibrary.ChannelTypeExtended.ADV_FastStart_0x10,
            networkNum = 2,
            deviceNumber = 54321,
            pairingOn = true,
            deviceType = 120,
            transmissionType = 5,
            msgPeriod = 16384,
            radioFreq = 57,
            chTxPower = ANT_ReferenceLibrary.TransmitPower.RADIO_TX_POWER_MINUS10DB_0x01,
            searchTimeout = 255,
            lowPriSearchTimeout = 7,
        };
    }

    [Fact]
    public void channelProfileFile_roundTripsEveryField_andRefusesOtherFiles()
    {
        ChannelProfile saved = changedProfile();
        string path = Path.Combine(folder, "channel.xml");
        saved.saveChProfileFile(path);

        ChannelProfile loaded = ChannelProfile.loadChProfileFile(path);

        // Reflection covers all public fields but not properties, so a field added to
        // ChannelProfile fails the NotEqual check until changedProfile sets it to a non-default
        // value.
        foreach (FieldInfo field in typeof(ChannelProfile).GetFields())
        {
            Assert.NotEqual(field.GetValue(new ChannelProfile()), field.GetValue(saved));
            Assert.Equal(field.GetValue(saved), field.GetValue(loaded));
        }

        // A MultiDeviceProfile root holding a device element is a device file, not a channel
        // profile file; Assert.Throws needs exactly Exception, not a subclass, with this message.
        new XElement("MultiDeviceProfile", new DeviceProfile().convertToXElement()).Save(path);
        Exception ex = Assert.Throws<Exception>(() => ChannelProfile.loadChProfileFile(path));
        Assert.Equal("Not a valid single channel profile file", ex.Message);
    }

    [Fact]
    public void channelProfile_defaultSearchTimeout_dependsOnLowPrioritySearch()
    {
        // Only lowPrioritySearch differs between the two capability objects, so it alone decides
        // 10 against 12.
        Assert.Equal(10, new ChannelProfile(new ANT_DeviceCapabilities { lowPrioritySearch = true }).searchTimeout);
        Assert.Equal(12, new ChannelProfile(new ANT_DeviceCapabilities { lowPrioritySearch = false }).searchTimeout);
    }

    [Fact]
    public void deviceProfilesFile_readsBackWhatWasWritten_andThrowsOnMissingOrEmptyFiles()
    {
        DeviceProfile first = new DeviceProfile();
        // first mixes a default and a changed channel plus one network number with its key; second
        // has no network entries, so empty lists must read back empty.
        first.channelProfiles.Add(new ChannelProfile());
        first.channelProfiles.Add(changedProfile());
        first.netNums.Add(1);
        first.netKeys.Add(new byte[] { 0xB9, 0xA5, 0x21, 0xFB, 0xBD, 0x72, 0xC3, 0x45 });
        DeviceProfile second = new DeviceProfile();
        second.channelProfiles.Add(changedProfile());
        string path = Path.Combine(folder, "devices.xml");
        // The XComment ahead of the devices must be skipped, since the count that comes back is 2.
        new XElement("MultiDeviceProfile", new XComment("test"), first.convertToXElement(), second.convertToXElement()).Save(path);

        var loaded = MultiDeviceProfile.loadMultiDeviceProfileFromFile(path);

        Assert.Equal(2, loaded.Count);
        // netNums compares as a byte sequence, so exactly the one number 1 must come back.
        Assert.Equal(new byte[] { 1 }, loaded[0].netNums);
        Assert.Equal(first.netKeys, loaded[0].netKeys);
        Assert.Empty(loaded[1].netKeys);
        Assert.Equal(2, loaded[0].channelProfiles.Count);
        Assert.Equal((ushort)54321, loaded[0].channelProfiles[1].deviceNumber);
        // Comparing each device's XElement text with what was written catches any field the single
        // asserts above skip.
        Assert.Equal(first.convertToXElement().ToString(), loaded[0].convertToXElement().ToString());
        Assert.Equal(second.convertToXElement().ToString(), loaded[1].convertToXElement().ToString());

        Assert.Equal("File does not exist",
            Assert.Throws<Exception>(() => MultiDeviceProfile.loadMultiDeviceProfileFromFile(Path.Combine(folder, "missing.xml"))).Message);
        // A root holding only a comment is an existing file with no devices, which gives the
        // second message.
        new XElement("MultiDeviceProfile", new XComment("no devices")).Save(path);
        Assert.Equal("No Device Profiles found in file",
            Assert.Throws<Exception>(() => MultiDeviceProfile.loadMultiDeviceProfileFromFile(path)).Message);
    }
}
