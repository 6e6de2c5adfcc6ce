/*
 * Upgrades settings XML from older layouts to the current version by running numbered rewrite
 * steps in order. Each key i in _updater turns a version i-1 document into version i, so a file at
 * version v gets every step from v+1 up to CurrentVersion, and a file at the current version is
 * left as it is. ConvertToSerializableState stamps that Version attribute; files without one are
 * versioned by GuessVersion. Steps using Single throw when their element is missing or repeated,
 * while those using SingleOrDefault skip a missing element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Eltador.BasicTypes;

namespace Eltador.EltadorSettings.Legacy
{
    public class SettingsConverter : ISettingsConverter
    {
        /// <summary>
        /// Raising CurrentVersion requires a step under the new key, because the loop looks up
        /// every key up to it and a missing key throws.
        /// </summary>
        private readonly Dictionary<int, Action<XDocument>> _updater = new Dictionary<int, Action<XDocument>>();

        public SettingsConverter()
        {
            _updater[1] = ConvertFrom1_6;
            _updater[2] = ConvertRestmodeToQuality;
            _updater[3] = SplitPapermodelMode;
            _updater[4] = RenameRenderQualityLowToDraft;
            _updater[5] = ConvertStereoModeToEnum;
            _updater[6] = AberrationCheckboxToSlider;
            _updater[7] = MotionblurCheckboxToSlider;
            _updater[8] = HorizonPlateRotation;
            _updater[9] = RenderingStyleEnum;
            _updater[10] = ScreenshotResolution;
            _updater[11] = ChromaticAberrationAndPanoramaResolution;
        }

        private int CurrentVersion => 11;
        
        public byte[] ConvertToDeserializableState(byte[] content)
        {
            using var stream = new MemoryStream(content);
            var doc = XDocument.Load(stream);
            var version = GuessVersion(doc);
            // Later steps rely on earlier ones: step 9 reads PapermodelModeEnabled, which step 3
            // leaves in place, and step 11 scales the ChromaticAberration value written by step 6.
            // A version above CurrentVersion runs no step.
            for (int i = version + 1; i <= CurrentVersion; i++)
            {
                _updater[i](doc);
            }

            using var resultStream = new MemoryStream();
            doc.Save(resultStream);
            return resultStream.ToArray();
        }

        public byte[] ConvertToSerializableState(byte[] content)
        {
            using var stream = new MemoryStream(content);
            var doc = XDocument.Load(stream);
            // Only the version is stamped and the content is saved unchanged, so loading this
            // output later applies no step.
            doc.Root!.SetAttributeValue("Version", CurrentVersion);
            using var resultStream = new MemoryStream();
            doc.Save(resultStream);
            return resultStream.ToArray();
        }


        private int GuessVersion(XDocument doc)
        {
            var versionAttr = doc.Root!.Attribute("Version");
            if (versionAttr == null)
            {
                // Returning 1 starts the chain at step 2 and skips ConvertFrom1_6, which is the
                // step that introduces CameraLiveUpdate; returning 0 runs all eleven steps.
                return doc.Root.Descendants("CameraLiveUpdate").Any()
                    ? 01  // if it has CameraLiveUpdate, a 1.6 setting, it can only be between 1.6 and 1.7.6
                    : 0;  // it doesn't have CameraLiveUpdate, a 1.7.x setting, it is 1.7
            }
            else
            {
                // int.Parse throws FormatException on a non-numeric attribute.
                return int.Parse(versionAttr.Value);
            }
        }
        
        private void ConvertFrom1_6(XDocument doc)
        {
            Convert1_6StereoModeToBoolean(doc);
            ConvertCameraUpdateModeToBoolean(doc);
            RenamePlayerHeight(doc);
            RenameHmd(doc);
        }
        
        private void RenameHmd(XDocument doc)
        {
            doc.Root.Descendants("EnableHmd").Single().Name = "EnableHMD";
        }

        private void RenamePlayerHeight(XDocument doc)
        {
            doc.Root.Descendants("PlayerHeight").Single().Name = "SpectatorHeight";
        }

        private void ConvertCameraUpdateModeToBoolean(XDocument doc)
        {
            var element = doc.Root.Descendants("CameraUpdateMode").Single();
            element.Name = "CameraLiveUpdate";
            // ON and LIVE both become true; any other text, including different casing, throws.
            element.Value = element.Value switch
            {
                "OFF" => "false",
                "ON" => "true",
                "LIVE" => "true",
                _ => throw new XmlException("invalid settings"),
            };
        }

        private void Convert1_6StereoModeToBoolean(XDocument doc)
        {
            var element = doc.Root.Descendants("StereoMode").Single();
            element.Value = element.Value switch
            {
                "Off"                           => "false",
                "SideBySide" or "PostSideBySide" => "true",
                _                               => throw new XmlException("invalid settings"),
            };
        }

        private void ConvertRestmodeToQuality(XDocument doc)
        {
            var element = doc.Root.Descendants("RestmodeConvergenceFrames").Single();
            int convergenceFrames = int.Parse(element.Value);
            var quality = RenderQuality.HIGH;
            // Frame counts map to quality by range: up to 10 gives DRAFT, 11 to 50 HIGH, 51 to 99
            // ULTRA, and 100 or more EPIC. For example, 30 gives HIGH and 75 gives ULTRA.
            if (convergenceFrames <= 10)
            {
                quality = RenderQuality.DRAFT;
            } else if (convergenceFrames >= 100)
            {
                quality = RenderQuality.EPIC;
            } else if (convergenceFrames > 50)
            {
                quality = RenderQuality.ULTRA;
            }
            element.Name = "RenderQuality";
            element.Value = quality.ToString();
        }

        private void ConvertStereoModeToEnum(XDocument doc)
        {
            var element = doc.Root.Descendants("StereoMode").SingleOrDefault();
            if (element != null)
            {
                var mode = StereoMode.NONE;
                // bool.Parse accepts true or false in any casing and throws on anything else.
                if (bool.Parse(element.Value))
                {
                    mode = StereoMode.VR_SBS;
                }
                element.Value = mode.ToString();
            }
        }
        
        private void SplitPapermodelMode(XDocument doc)
        {
            // PapermodelModeEnabled stays in the document because step 9 reads it and then removes
            // it.
            bool paperEnabled = bool.Parse(doc.Root.Descendants("PapermodelModeEnabled").Single().Value);
            var thicknessElement = doc.Root.Descendants("PaperModelThickness").Single();
            thicknessElement.Name = "OutlineThickness";
            // A disabled paper model keeps no outline, so the renamed thickness is set to 0.
            if (!paperEnabled)
            {
                thicknessElement.Value = 0.ToString();
            }
        }

        private void RenameRenderQualityLowToDraft(XDocument doc)
        {
            var element = doc.Root.Descendants("RenderQuality").SingleOrDefault();
            if (element != null && element.Value == "LOW")
            {
                element.Value = "DRAFT";
            }
        }

        private void AberrationCheckboxToSlider(XDocument doc)
        {
            var element = doc.Root.Descendants("EnableChromaticAberration").SingleOrDefault();
            if (element != null)
            {
                element.Name = "ChromaticAberration";
                // An enabled checkbox becomes 0.3, which step 11 later scales to 30.
                element.Value = bool.Parse(element.Value) ? "0.3" : "0.0";
            }
        }

        private void MotionblurCheckboxToSlider(XDocument doc)
        {
            var element = doc.Root.Descendants("MotionBlur").SingleOrDefault();
            if (element != null)
            {
                // The name stays MotionBlur and only the value changes: true becomes 100.0 and
                // false becomes 0.0.
                element.Name = "MotionBlur";
                element.Value = bool.Parse(element.Value) ? "100.0" : "0.0";
            }
        }

        private void HorizonPlateRotation(XDocument doc)
        {
            var element = doc.Root.Descendants("HorizonPlateRotation").SingleOrDefault();
            if (element != null)
            {
                float rotation = XmlConvert.ToSingle(element.Value);
                // XmlConvert parses and writes culture-invariantly; for example, a value of 50
                // becomes 180.
                element.Value = XmlConvert.ToString(rotation * 3.6f);
            }
        }

        private void RenderingStyleEnum(XDocument doc)
        {
            XElement root = doc.Root;
            string GetRenderingStyle()
            {
                var lightViewElement = root.Descendants("LuminanceView").SingleOrDefault();
                var polystyrolElement = root.Descendants("PolystyrolMode").SingleOrDefault();
                var paperElement = root.Descendants("PapermodelModeEnabled").SingleOrDefault();

                // Checks run in priority order, so LuminanceView wins over PolystyrolMode, which
                // wins over PapermodelModeEnabled; a missing element counts as off.
                // XmlConvert.ToBoolean accepts true, false, 1 and 0, and the finally removes all
                // three elements even when parsing throws.
                try
                {
                    if (lightViewElement != null && XmlConvert.ToBoolean(lightViewElement.Value))
                    {
                        return "LIGHT_VIEW";
                    }
                    else if (polystyrolElement != null && XmlConvert.ToBoolean(polystyrolElement.Value))
                    {
                        return "POLYSTYROL";
                    }
                    else if (paperElement != null && XmlConvert.ToBoolean(paperElement.Value))
                    {
                        return "WHITE";
                    }
                    else
                    {
                        return "NONE";
                    }
                }
                finally
                {
                    // Remove the old style settings that are not used anymore
                    lightViewElement?.Remove();
                    polystyrolElement?.Remove();
                    paperElement?.Remove();
                }
            }
            // RenderingStyle is appended as a direct child of the root, after the old elements are
            // gone, whatever their nesting was.
            var style = GetRenderingStyle();
            root.Add(new XElement("RenderingStyle") { Value = style });
        }

        private void ScreenshotResolution(XDocument doc)
        {
            var element = doc.Root.Descendants("ScreenshotResolution").SingleOrDefault();
            var x = doc.Root.Descendants("ScreenshotResolutionX").SingleOrDefault();
            var y = doc.Root.Descendants("ScreenshotResolutionY").SingleOrDefault();
             
            if (element != null)
            {
                switch (element.Value)
                {
                    case "_720P":
                        element.Value = "HD";
                        break;
                    case "_1080P":
                        element.Value = "FULL_HD";
                        break;
                    case "_4K":
                        element.Value = "CUSTOM";
                        // The pixel size is written only when both the X and Y elements exist;
                        // other resolution values are left as they are.
                        if (x != null && y != null)
                        {
                            x.Value = "3840";
                            y.Value = "2160";
                        }
                        break;
                }
            }
        }

        private void ChromaticAberrationAndPanoramaResolution(XDocument doc)
        {
            var chromaticAberration = doc.Root.Descendants("ChromaticAberration").SingleOrDefault();
            if (chromaticAberration != null)
            {
                float previousValue = XmlConvert.ToSingle(chromaticAberration.Value);
                // Multiplies by 100, so 0.3 becomes 30.
                chromaticAberration.Value = XmlConvert.ToString(previousValue * 100f);
            }
            
            var panoramaQuality = doc.Root.Descendants("PanoramaResolution").SingleOrDefault();
            // Only _1024 is raised to _2048; other panorama values stay as they are.
            if (panoramaQuality != null && panoramaQuality.Value == "_1024")
            {
                panoramaQuality.Value = "_2048";
            }
        }
    }
}
