/*
 * Checks that PortalAssetLoader turns PNG files into textures and sprites, found in the plugin's
 * assets folder under Paths.PluginPath or, by a relative path, beside the test assembly. A repeat
 * load returns the same sprite, while a missing or undecodable file gives null and is tried again
 * once a good file appears. Fresh GUID names keep files and cached results from other tests out of
 * the way.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace XpandedPortal.Tests
{
    public class AssetTests : GameTest
    {
        /// <summary>
        /// The tests expect this image to be 24 by 16 pixels.
        /// </summary>
        private static readonly byte[] Png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "rune.png"));

        /// <summary>
        /// Creates the assets folder if needed and appends .png, so callers pass bare names.
        /// </summary>
        private static string PluginAsset(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "XpandedPortal", "assets")).FullName, name + ".png");

        [Fact]
        public void APngUnderThePluginAssetsFolderGivesASpriteOfItsSize()
        {
            Start();
            string name = "rune-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(PluginAsset(name), Png);

            Sprite sprite = PortalAssetLoader.LoadSprite(name);
            Assert.Equal(24, sprite.texture.width);
            Assert.Equal(16, sprite.texture.height);
            Assert.Equal(24f, sprite.rect.width);
            Assert.Same(sprite, PortalAssetLoader.LoadSprite(name));
        }

        [Fact]
        public void APngBesideTheAssemblyIsFound()
        {
            Start();
            Assert.Equal(16, PortalAssetLoader.LoadTexture("data/rune").height);
        }

        [Fact]
        public void AMissingOrUndecodableAssetGivesNullAndIsNotCached()
        {
            Start();
            string name = "late-" + Guid.NewGuid().ToString("N");
            Assert.Null(PortalAssetLoader.LoadSprite(name));

            File.WriteAllText(PluginAsset(name), "not an image");
            Assert.Null(PortalAssetLoader.LoadTexture(name));

            File.WriteAllBytes(PluginAsset(name), Png);
            Assert.Equal(24, PortalAssetLoader.LoadSprite(name).texture.width);
        }
    }
}
