using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Display
{
    /// <summary>
    /// Diagnostics of the render window: statistics to the trace log, draw timing, and the Display
    /// XML file that holds what the active view shows (its camera, clipping and scene models).
    /// </summary>
    public class Debug_Tools
    {
        private readonly RenderWindow renderWindow;
        private readonly DisplayContext context;

        internal Debug_Tools(RenderWindow renderWindow, DisplayContext context)
        {
            this.renderWindow = renderWindow;
            this.context = context;
        }

        /// <summary>Writes how many entities each scene holds, and the views, to the trace log.</summary>
        public void Log_Display_Statistics()
        {
            foreach (SceneData scene in context.Scenes.Values)
                Trace.WriteLine($"Display scene '{scene.Name}': main {scene.Main.Count}, working {scene.Working.Count}, auxiliary {scene.Aux.Count}, preview {scene.Preview.Count}, UI {scene.Ui.Count}, selected {scene.Selected.Count}");
            foreach (ViewData view in context.Views.Values)
                Trace.WriteLine($"Display view '{view.Name}' on scene '{view.SceneName}', overlay {view.Overlay.Count}");
            Trace.WriteLine($"Display frames drawn: {context.FramesDrawn}");
        }

        /// <summary>Writes the model entities of the active scene by kind (the groups the renderer buffers together).</summary>
        public void Log_GroupVBOs()
        {
            foreach (var group in context.ActiveScene.Model.GroupBy(e => e.GetType().Name))
                Trace.WriteLine($"Display group {group.Key}: {group.Count()}");
        }

        /// <summary>The stand-in renderer keeps no depth buffer, so there is nothing to save.</summary>
        public void Save_DepthBuffer() => Trace.WriteLine("Display: the stand-in renderer has no depth buffer to save.");

        /// <summary>The stand-in renderer builds no font map, so there is nothing to save.</summary>
        public void Save_FontMap() => Trace.WriteLine("Display: the stand-in renderer has no font map to save.");

        /// <summary>The stand-in renderer builds no texture atlases, so there is nothing to save.</summary>
        public void Save_Textures() => Trace.WriteLine("Display: the stand-in renderer has no textures to save.");

        /// <summary>Milliseconds per draw, averaged over the given number of draws.</summary>
        public double Get_DrawSpeed(int frames) => renderWindow.Profiling.Time(renderWindow.Draw, frames);

        /// <summary>Writes the active view's camera and clipping and its scene's models to fileName (format version 2).</summary>
        public void DisplayXML_Export(string fileName)
        {
            using (var writer = new XmlTextWriter(fileName, System.Text.Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                Export.DisplayXML_Writer.Write(writer, fileName, context.ActiveView, context.ActiveScene);
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Reads a Display XML file into the active view: its camera and clipping, and its entities
        /// added to the scene's models (a version 1 file holds only the working model).
        /// </summary>
        public unsafe void DisplayXML_Import(string fileName)
        {
            var document = new XmlDocument();
            document.Load(fileName);
            XmlNode root = document.SelectSingleNode("Display");
            int version = IO.Tools.xml_Int.From_XML_Attribute(root, "Version", 1);
            AB_Display.RenderService.RenderService* renderService = renderWindow.RenderService;
            ViewData view = context.ActiveView;
            if (root.SelectSingleNode("Camera") != null)
                view.Camera = IO.Tools.xml_Camera.From_XML(version, root);
            foreach (Math.ClippingDatum clipping in IO.Tools.xml_ClippingDatum.From_XML(version, root))
                view.ClippingDatums[clipping.Id] = clipping;
            if (version == 1)
            {
                Import.DisplayXML_V_1.Add_Entity(renderService, renderWindow.Scene, root, true, null);
                return;
            }
            foreach ((string name, ModelType modelType) in Export.DisplayXML_Writer.Models)
            {
                XmlNode model = root.SelectSingleNode(name);
                if (model != null)
                    Import.DisplayXML_V_2.Add_Entity(fileName, renderService, renderWindow.Scene, modelType, model, true, null);
            }
        }
    }
}
