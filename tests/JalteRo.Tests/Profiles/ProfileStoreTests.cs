using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Profiles;

namespace JalteRo.Tests.Profiles;

// Joins the commands' collection: ProfileStore.Changed, which a command test counts, is shared.
[Collection(CommandRunner.Collection)]
public class ProfileStoreTests
{
    [Fact]
    public void ForCommandTakesTheDrawingsProfileElseStoresTheActiveOne()
    {
        using var db = new Database(true, true);
        Assert.Null(ProfileStore.ReadFromDrawing(db));
        // Before any command the drawing has no profile, so the user's profile is reported.
        Assert.Equal(ProfileSource.User, ProfileStore.ForDatabase(db).source);
        Assert.Equal(ProfileStore.ActiveUserProfile().ToJson(), ProfileStore.ForCommand(db).ToJson());
        Assert.Equal(ProfileSource.Drawing, ProfileStore.ForDatabase(db).source);

        var own = ToolProfile.Obritec();
        own.Name = "DRAWING";
        ProfileStore.SaveToDrawing(db, own);
        // A profile already in the drawing wins over the active one.
        Assert.Equal(own.ToJson(), ProfileStore.ForCommand(db).ToJson());
    }
}
