using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Profiles;

namespace JalteRo.Tests.Profiles;

[Collection(CommandRunner.Collection)]
public class ProfileDrawingTests
{
    [Fact]
    public void ACommandStoresTheProfileInTheDrawingAndReadsItBackAfterSaveAndReopen()
    {
        string path = Path.Combine(Path.GetTempPath(), $"profile-{Guid.NewGuid():N}.dxf");
        int stored = 0;
        void Count() => stored++;
        // Changed is static, so the handler is removed in finally to keep other tests from
        // counting into it.
        ProfileStore.Changed += Count;
        try
        {
            Document doc = StandInHost.Open(null);
            try
            {
                // The first command on a drawing with no profile stores the active one, which
                // raises Changed once.
                CommandRunner.Run(doc, "CONNECTPOINTS", "0,0", "10,0", "");
                doc.Database.SaveAs(path, DwgVersion.Current);
            }
            finally { StandInHost.Close(doc); }
            Assert.Equal(1, stored);
            // The profile is written into the saved DXF.
            Assert.Contains("PROFILE", File.ReadAllText(path));

            doc = StandInHost.Open(path);
            try
            {
                var (profile, source) = ProfileStore.ForDatabase(doc.Database);
                Assert.Equal(ProfileSource.Drawing, source);
                // The stored profile is the active user profile at that time.
                Assert.Equal(ProfileStore.ActiveUserProfile().ToJson(), profile.ToJson());
                // The second run reads the drawing's profile: nothing is stored again.
                Assert.Contains("1 line(s) drawn", CommandRunner.Run(doc, "CONNECTPOINTS", "0,0", "0,10", ""));
                Assert.Equal(1, stored);
            }
            finally { StandInHost.Close(doc); }
        }
        finally
        {
            ProfileStore.Changed -= Count;
            File.Delete(path);
        }
    }
}
