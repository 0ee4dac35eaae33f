/*
 * Drives the plugin's commands through the example host by typing the lines a user would, then
 * checks what they left in the active document: block insertion points, scales and facing
 * directions, toolbar visibility, and which folders were opened. Each test builds its scene and
 * issues its commands in Run calls, then reads the results back with Block, which finds an
 * instance by name. Actions placed among the typed lines check state in the middle of a session.
 * The helpers read a block's transform to get its scale and its plan facing, so the asserts do not
 * depend on the plugin's own code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static DevilFruit.Tests.HostSession;

namespace DevilFruit.Tests;

public class RhinoCommandTests
{
    // A plane rising 0.5 in Z for each unit of Y: z = (y + 10) / 2 over -10..10 in X and Y.
    private const string Terrain = "Mesh terrain -10,-10,0 10,-10,0 10,10,10 -10,10,10";

    /// <summary>
    /// The terrain corners give z 0 at y = -10 and z 10 at y = 10. For example, y = 4 gives 7 and y
    /// = -6 gives 2.
    /// </summary>
    private static double TerrainZ(double y) => (y + 10) / 2;

    [Fact]
    public void LoadingShowsTheToolbarAndToolbarCommandTogglesIt()
    {
        Run();
        // The group is fetched once, and the same object is checked after each later Run, so the
        // command flips the existing group rather than replacing it.
        var group = RhinoApp.ToolbarFiles.FindByName("DevilFruit", true).GetGroup(0);
        Assert.True(group.Visible);

        Run("DevilFruitToolbar");
        Assert.False(group.Visible);

        Run("DevilFruitToolbar");
        Assert.True(group.Visible);
    }

    [Fact]
    public void OpenFolderCommandsCreateAndOpenTheStoredFolders()
    {
        // A unique root keeps parallel or repeated runs from sharing the record file.
        var root = Path.Combine(Path.GetTempPath(), "devilfruit-" + Guid.NewGuid().ToString("N"));
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        var record = Path.Combine(root, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // Every folder the commands open is appended to the record, one line per call. The
        // user-execute bit is needed, or the shell cannot run it.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending bin makes this script the first xdg-open found on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        Run();
        var settings = DevilFruitPlugin.Instance.PluginSettings;
        // The folders are kept so the finally block can restore them, because the plugin settings
        // outlive this test.
        var (save, capture) = (settings.SaveFolder, settings.ScreenCaptureFolder);
        try
        {
            settings.SaveFolder = Path.Combine(root, "saved");
            settings.ScreenCaptureFolder = Path.Combine(root, "captured");
            // The four commands are two pairs of names, a DF_ and a DevilFruit_ name for each
            // folder, so each folder is expected twice.
            Run("DF_OpenSaveImagesFolder", "DevilFruit_OpenSaveImagesFolder",
                "DF_OpenViewportCapturedImagesFolder", "DevilFruit_OpenViewportCapturedImagesFolder");

            Assert.True(Directory.Exists(settings.SaveFolder));
            Assert.True(Directory.Exists(settings.ScreenCaptureFolder));
            // The opener runs outside the command, so the test polls for up to ten seconds until
            // four lines arrive.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while ((!File.Exists(record) || File.ReadAllLines(record).Length < 4) && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            var opened = File.ReadAllLines(record);
            Assert.Equal(2, Array.FindAll(opened, p => p == settings.SaveFolder).Length);
            Assert.Equal(2, Array.FindAll(opened, p => p == settings.ScreenCaptureFolder).Length);

            // A whitespace folder and an empty folder must each make all four commands fail.
            // Calling Instance.Run directly checks the Result without going through the host.
            settings.SaveFolder = " ";
            settings.ScreenCaptureFolder = "";
            var doc = RhinoDoc.ActiveDoc;
            Assert.Equal(Result.Failure, DF_OpenSaveImagesFolderCommand.Instance.Run(doc));
            Assert.Equal(Result.Failure, DevilFruit_OpenSaveImagesFolderCommand.Instance.Run(doc));
            Assert.Equal(Result.Failure, DF_OpenViewportCapturedImagesFolderCommand.Instance.Run(doc));
            Assert.Equal(Result.Failure, DevilFruit_OpenViewportCapturedImagesFolderCommand.Instance.Run(doc));
        }
        finally
        {
            (settings.SaveFolder, settings.ScreenCaptureFolder) = (save, capture);
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void LandAssetsMovesBlocksOntoTheMeshAndLeavesThoseOutsideIt()
    {
        Run(Terrain,
            "Block above Tree Assets 2,4,30",
            "Block below Tree Assets -3,-6,-5",
            "Block outside Tree Assets 40,0,3",
            "DevilFruit_LandAssets", "above below outside", "terrain");

        // "above" at z 30 drops to TerrainZ(4) = 7, and "below" at z -5 rises to TerrainZ(-6) = 2.
        // "outside" at x 40 lies beyond the mesh's -10..10 and keeps z 3.
        Assert.Equal(new Point3d(2, 4, TerrainZ(4)), Block("above").InsertionPoint);
        Assert.Equal(new Point3d(-3, -6, TerrainZ(-6)), Block("below").InsertionPoint);
        Assert.Equal(new Point3d(40, 0, 3), Block("outside").InsertionPoint);
    }

    // The second pass's target is typed, so no preview frame is drawn at it.
    [Fact]
    public void SlideAssetsMovesByThePickedXYAndTakesTheMeshHeight()
    {
        Run(Terrain,
            "Block a Tree Assets 0,0,0",
            "Block b Tree Assets 4,-2,9",
            "Block c Tree Assets 1,1,1",
            "Block d Tree Assets -5,0,2",
            "DevilFruit_SlideAssets", "terrain", "a b", "1,1,0", "3,4,0", "d", "0,0,0", "Typed 2,-3,0", "");

        // The first pass moves a and b by 3,4 minus 1,1, which is (2,3): a goes from 0,0 to 2,3
        // with z 6.5, and b from 4,-2 to 6,1 with z 5.5. c was not picked. In the second pass d
        // moves by (2,-3), from -5,0 to -3,-3, with z 3.5.
        Assert.Equal(new Point3d(2, 3, TerrainZ(3)), Block("a").InsertionPoint);
        Assert.Equal(new Point3d(6, 1, TerrainZ(1)), Block("b").InsertionPoint);
        Assert.Equal(new Point3d(1, 1, 1), Block("c").InsertionPoint);
        Assert.Equal(new Point3d(-3, -3, TerrainZ(-3)), Block("d").InsertionPoint);
    }

    /// <summary>
    /// The length of the local X column is the block's scale, whatever its rotation. An unscaled
    /// block gives 1.
    /// </summary>
    private static double ScaleOf(InstanceObject block) => new Vector3d(block.InstanceXform.M00, block.InstanceXform.M10, block.InstanceXform.M20).Length;

    [Fact]
    public void TreesRandomnizerScalesTreesWithinTheRange()
    {
        // The maximum 1.2 is below the new minimum 1.5, so it is asked again. A locked tree is
        // neither scaled nor counted.
        var printed = Run("Block t1 Tree Trees 5,5,0",
            "Block t2 Tree Assets::Trees 9,1,2",
            "Block car Car Assets::Cars 3,3,0",
            "Block locked Tree Trees 1,1,0",
            (Action)(() => RhinoDoc.ActiveDoc.Objects.Lock(Block("locked").Id, true)),
            "DevilFruit_TreesRandomnizer", "Range", "1.5", "1.2", "1.6", "");

        foreach (var (name, at) in new[] { ("t1", new Point3d(5, 5, 0)), ("t2", new Point3d(9, 1, 2)) })
        {
            Assert.Equal(at, Block(name).InsertionPoint);
            // The insertion point stays the same, so trees are scaled about that point. Both
            // "Trees" and "Assets::Trees" count as tree layers.
            Assert.InRange(ScaleOf(Block(name)), 1.5, 1.6);
        }
        Assert.Equal(1, ScaleOf(Block("car")), 9);
        Assert.Equal(1, ScaleOf(Block("locked")), 9);
        Assert.Contains("for 2 trees", printed);
    }

    [Fact]
    public void TreesRandomnizerInSelectedModeScalesOnlyThePickedTrees()
    {
        Run("Block t1 Tree Trees 5,5,0",
            "Block t2 Tree Trees 9,1,2",
            "Block car Car Cars 3,3,0",
            "DevilFruit_TreesRandomnizer", "Mode=Selected", "t2 car",
            "DevilFruit_TreesRandomnizer", "Mode=Global", "Esc");

        Assert.Equal(1, ScaleOf(Block("t1")), 9);
        // Only t2 is scaled. car was picked but is not a tree. The Global run is cancelled with
        // Esc, so t1 keeps scale 1.
        Assert.NotEqual(1, ScaleOf(Block("t2")), 9);
        Assert.Equal(1, ScaleOf(Block("car")), 9);
    }

    // The direction the block faces in plan: its negative local Y axis.
    private static Vector3d Facing(InstanceObject block)
    {
        var facing = new Vector3d(-block.InstanceXform.M01, -block.InstanceXform.M11, 0);
        // Unitizing removes any scale, so a scaled block compares the same as an unscaled one.
        facing.Unitize();
        return facing;
    }

    private static void AssertFaces(string name, Point3d camera)
    {
        var at = Block(name).InsertionPoint;
        // Z is dropped, so a camera above the block, such as 30,40,20, is compared only in plan.
        var toCamera = new Vector3d(camera.X - at.X, camera.Y - at.Y, 0);
        toCamera.Unitize();
        var facing = Facing(Block(name));
        Assert.Equal(toCamera.X, facing.X, 6);
        Assert.Equal(toCamera.Y, facing.Y, 6);
    }

    [Fact]
    public void AssetsFaceCameraOnceTurnsOnlyAssetLayerBlocks()
    {
        Run("Block a Tree Assets 0,0,0",
            "Block b Car Assets::Cars::Red 10,-5,0 45",
            "Block other Car Roads 4,4,0 30",
            "Camera 30,40,20",
            "DevilFruit_AssetsFaceCameraOnce");

        AssertFaces("a", new Point3d(30, 40, 20));
        AssertFaces("b", new Point3d(30, 40, 20));
        var other = Facing(Block("other"));
        // "other" is on a layer outside Assets and keeps its 30° turn. Rotating the Y axis by π/6
        // and negating it gives (sin π/6, -cos π/6).
        Assert.Equal(Math.Sin(Math.PI / 6), other.X, 9);
        Assert.Equal(-Math.Cos(Math.PI / 6), other.Y, 9);
    }

    [Fact]
    public void AssetsToFaceCameraFollowsTheCameraUntilTurnedOff()
    {
        Run("Block a Tree Assets::Trees 0,0,0 30",
            "Camera 50,10,0",
            "DevilFruit_AssetsToFaceCamera",
            (Action)(() => AssertFaces("a", new Point3d(50, 10, 0))),
            "Camera -20,5,0",
            (Action)(() => AssertFaces("a", new Point3d(-20, 5, 0))),
            "DevilFruit_AssetsToFaceCamera",
            "Camera 0,-50,0");

        // The second toggle turns following off, so the last camera move leaves the block facing
        // -20,5,0.
        AssertFaces("a", new Point3d(-20, 5, 0));
    }
}
