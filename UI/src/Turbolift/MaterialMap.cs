using System;
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace Turbolift
{
    /// <summary>
    /// Gives each material an engine id and keeps two lookups: visual guid to engine id, and Revit
    /// element id to visual guid.
    /// </summary>
    class MaterialMap
    {
        // Maps of guids/ids between the various material classes
        private Dictionary<Guid, long> _visualToEngine;
        private Dictionary<long, Guid> _revitToVisual;

        /// <summary>
        /// blank constructor 
        /// </summary>
        public MaterialMap()
        {
            _visualToEngine = new Dictionary<Guid, long>();
            _revitToVisual = new Dictionary<long, Guid>();

        }



        /// <summary>
        /// Preparing list of materials for use in the engine.
        /// this populates the internal id fields on Warp materials
        /// create maps that go between visual ids and engine ids and revit EID and visual guids
        /// </summary>
        /// <param name="WarpMaterials"></param>
        public MaterialMap(List<WarpMaterial> WarpMaterials)
        {
            //start at 1 because 0 will correspond to the "default" material of the warp workspace.
            long count = 0;//this ends up being used for the "EngineID" and is passed to the engine
            _visualToEngine = new Dictionary<Guid, long>();
            _revitToVisual = new Dictionary<long, Guid>();

            //also add the default material
            WarpMaterial Default = WarpUtilities.DefaultMaterial;


            // The default material goes in first, so a list material with the same VisualId never
            // replaces its engine id. If the default has no InternalID it maps to -1, the same
            // value the lookup returns for an unknown id.
            _visualToEngine.Add(Default.VisualId, Default.InternalID.GetValueOrDefault(-1));

            foreach (WarpMaterial mat in WarpMaterials)
            {
                // Every material gets a new id in list order, even duplicates. Three materials get
                // 1, 2 and 3.
                mat.InternalID = ++count;

                // When VisualIds repeat, the first material keeps the mapping. Later ones still
                // get an InternalID but cannot be reached through the map.
                if (!_visualToEngine.ContainsKey(mat.VisualId))
                {
                    _visualToEngine.Add(mat.VisualId, mat.InternalID.Value);
                    
                }

                if (mat.RevitId.HasValue)
                {

                    // When Revit ids repeat, the first material wins here too.
                    if(!_revitToVisual.ContainsKey(mat.RevitId.Value))
                    {
                        _revitToVisual.Add(mat.RevitId.Value, mat.VisualId);
                    }
                }
            }




        }


        /// <summary>
        /// Fetch the long corresponding to the engine - Internal ID 
        /// this is an access to the dictionary property
        /// returns -1 when the id is not mapped
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public long GetEngineIdFromVisualId(Guid id)
        {
            return (_visualToEngine.TryGetValue(id, out long engineid) ? engineid : -1);
        }





        /// <summary>
        /// Fetches a Guid corresponding to the Revit element ID
        /// This is an access to the dictionary property
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Guid GetVisualIdFromRevitId(long id)
        {
            // Guid.Empty means the Revit id is not mapped.
            return (_revitToVisual.TryGetValue(id, out Guid guid) ? guid : Guid.Empty);
        }
    }



}
