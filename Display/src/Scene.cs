using System.Collections.Generic;
using System.Linq;
using Display.Entities;
using Display.Math;

namespace Display
{
    /// <summary>
    /// The entities a render window draws, kept per named scene; every call acts on the scene of
    /// the active view. Model entities (main, working and auxiliary) are what picking finds;
    /// preview and UI entities are drawn over them and never picked. Selection, highlight and
    /// focus are kept by entity id.
    /// </summary>
    public class Scene
    {
        private readonly DisplayContext context;

        internal Scene(DisplayContext context)
        {
            this.context = context;
        }

        private SceneData Data => context.ActiveScene;

        /// <summary>Adds an empty scene of that name; an existing one is kept as it is.</summary>
        public void Scene_Add(string name)
        {
            if (!context.Scenes.ContainsKey(name))
                context.Scenes[name] = new SceneData(name);
        }

        public void Model_Clear()
        {
            Data.Main.Clear();
            Data.Working.Clear();
            Data.Aux.Clear();
        }

        /// <summary>Adds to the main model.</summary>
        public void Model_Add(IEnumerable<Entity> entities) => Data.Main.AddRange(entities);
        public void Model_Main_Add(Entity entity) => Data.Main.Add(entity);
        public void Model_Main_Add(IEnumerable<Entity> entities) => Data.Main.AddRange(entities);
        /// <summary>Adds a list of one kind of entity to the main model.</summary>
        public void Model_Main_Add_List<T>(IEnumerable<T> entities) where T : Entity => Data.Main.AddRange(entities);
        public void Model_Working_Add(Entity entity) => Data.Working.Add(entity);
        public void Model_Working_Add(IEnumerable<Entity> entities) => Data.Working.AddRange(entities);
        public void Model_Aux_Add(Entity entity) => Data.Aux.Add(entity);
        public void Model_Aux_Add(IEnumerable<Entity> entities) => Data.Aux.AddRange(entities);

        /// <summary>Removes every model entity carrying one of the ids (an id may name several entities).</summary>
        public void Model_Delete(IEnumerable<uint> ids)
        {
            var remove = new HashSet<uint>(ids);
            Data.Main.RemoveAll(e => remove.Contains(e.Id));
            Data.Working.RemoveAll(e => remove.Contains(e.Id));
            Data.Aux.RemoveAll(e => remove.Contains(e.Id));
            Data.Selected.ExceptWith(remove);
            Data.HighLighted.ExceptWith(remove);
            Data.Focused.ExceptWith(remove);
        }

        public void Preview_Clear() => Data.Preview.Clear();
        public void Preview_Add(Entity entity) => Data.Preview.Add(entity);
        public void Ui_Clear() => Data.Ui.Clear();
        public void Ui_Add(Entity entity) => Data.Ui.Add(entity);

        public void Selected_Clear()
        {
            Data.Selected.Clear();
            Data.SelectedSubEntities.Clear();
        }

        public void Selected_Add(IEnumerable<uint> ids) => Data.Selected.UnionWith(ids);

        /// <summary>Selects one item inside the block instance with the given id.</summary>
        public void Selected_Add_SubEntity(uint instanceId, uint itemId) => Data.SelectedSubEntities.Add((instanceId, itemId));

        public void HighLight_Clear() => Data.HighLighted.Clear();
        public void HighLight_Add(IEnumerable<uint> ids) => Data.HighLighted.UnionWith(ids);

        public void Focus_Clear() => Data.Focused.Clear();
        public void Focus_Add(uint id) => Data.Focused.Add(id);

        /// <summary>
        /// The smallest box around every model entity, (0,0,0) to (0,0,0) for an empty scene.
        /// </summary>
        public (Vector3 Min, Vector3 Max) Get_BoundingBox()
        {
            bool any = false;
            Vector3 min = new Vector3(0.0), max = new Vector3(0.0);
            foreach (Vector3 p in Data.Model.SelectMany(e => e.ModelPoints()))
            {
                if (!any)
                {
                    min = max = p;
                    any = true;
                    continue;
                }
                min = new Vector3(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y), System.Math.Min(min.Z, p.Z));
                max = new Vector3(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y), System.Math.Max(max.Z, p.Z));
            }
            return (min, max);
        }
    }
}
