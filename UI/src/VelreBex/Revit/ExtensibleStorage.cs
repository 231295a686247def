/*
 * Saves and loads add-in data on Revit elements through Revit extensible storage, with one schema
 * for each kind of data. Each schema accessor looks up its schema by a fixed GUID and builds it on
 * first use. Each Store/Retrieve pair goes through that accessor to write or read one entity on an
 * element. Object data is kept as byte arrays made with protobuf-net or with the designer
 * document's own Serialize method, while flags and the creation GUID are kept as simple fields.
 * Store and Clear methods write only when the element's document is modifiable, so callers must
 * already have a transaction open; RetrieveCreationGUID is the only method that opens one itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using System.Windows;
using FieldSpecStatus = Autodesk.Revit.DB.ExtensibleStorage.FieldSpecStatus;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;
using Document = Autodesk.Revit.DB.Document;
using Field = Autodesk.Revit.DB.ExtensibleStorage.Field;
using Entity = Autodesk.Revit.DB.ExtensibleStorage.Entity;
using SchemaBuilder = Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder;
using ProtoBuf;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExtensibleStorage;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace VelreBex.Revit
{
    /// <summary>
    /// All members are static and keep no state of their own between calls; the only shared state
    /// is the schemas Revit registers in memory.
    /// </summary>
    public static class ExtensibleStorage
    {
        //For Turbolift.WarpClasses.WarpMaterial
        private const string materialSchemaName = "VisualMaterial";
        /// <summary>
        /// Saved project data is found again by these GUIDs, so each must stay unchanged and
        /// distinct from the other six.
        /// </summary>
        private const string materialSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE1";
        /// <summary>
        /// Field names are looked up by string through Schema.GetField, so each must match the name
        /// given to the SchemaBuilder exactly, or stored data under that field is no longer found.
        /// </summary>
        private const string materialField = "WarpMaterial";

        // For Turbolift.WarpClasses.WarpDesignerDocument
        private const string wddSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE2";
        private const string wddSchemaName = "VisualWarpDesignerDocument";
        private const string wddField = "WarpDesignerDocument";

        // For Analysis Flag on views
        private const string viewSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE3";
        private const string viewSchemaName = "VisualView";
        private const string viewAnalysisField = "VisualAnalysis";

        // for WarpLuminaireDefinition and List<WarpPhotometricData> on family symbols
        private const string luminaireSymbolSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE4";
        private const string luminaireSymbolSchemaName = "VisualLuminaireDefinition";
        private const string luminaireDefinitionField = "WarpLuminaireDefinition";       
        private const string photometricDataListField = "WarpPhotometricDataList";

        // for WarpLuminaireInstance on family instances of luminaires
        private const string luminaireInstanceSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE5";
        private const string luminaireInstanceSchemaName = "VisualLuminaireInstance";
        private const string luminaireInstanceField = "WarpLuminaireInstance";

        // for bool Exported Status on family symbols
        private const string exportedStatusSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE6";
        private const string exportedStatusSchemaName = "ExportedStatus";
        private const string exportedStatusSchemaField = "ExportedStatusBoolean";

        //for Visual Creation GUID on elements
        private const string visualCreationGUIDSchemaGuid = "7DBFD85D-AC09-4134-A566-D864737CDEE7";
        private const string visualCreationGUIDSchemaName = "VisualCreationGUID";
        private const string visualCreationGUIDField = "CreationGUID";






        /// <summary>
        /// Returns the schema already registered for this GUID if Lookup finds one; otherwise it
        /// builds it with two byte-array fields, one for the definition and one for the photometric
        /// data list. When Lookup succeeds the builder code is skipped, so editing the fields here
        /// does not change a schema already registered in the session or stored in a project.
        /// </summary>
        public static Schema LuminaireDefinitionSchema()
        {
            Guid schemaGuid = new Guid(luminaireSymbolSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(luminaireSymbolSchemaName);

                // Public read and write access lets any add-in read or change entities of this
                // schema, with no vendor restriction.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                // Array fields of byte are read and written as IList<byte>, which is why the Store
                // and Retrieve methods call Set and Get with that type.
                schemaBuilder.AddArrayField(luminaireDefinitionField, typeof(byte)).SetDocumentation("WarpMaterial serialized as bytes");
                schemaBuilder.AddArrayField(photometricDataListField, typeof(byte)).SetDocumentation("WarpPhotometricData serialized as bytes");

                // Finish registers the schema in memory, so later Lookup calls in the same session
                // return it instead of building it again.
                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Same lookup-or-build pattern as LuminaireDefinitionSchema, with a single byte-array
        /// field that holds a serialized WarpLuminaireInstance.
        /// </summary>
        public static Schema LuminaireInstanceSchema()
        {
            Guid schemaGuid = new Guid(luminaireInstanceSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(luminaireInstanceSchemaName);

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddArrayField(luminaireInstanceField, typeof(byte)).SetDocumentation("WarpMaterial serialized as bytes");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }


        /// <summary>
        /// Lookup-or-build for the material schema, with one byte-array field filled by
        /// SerializeMaterial.
        /// </summary>
        public static Schema MaterialSchema()
        {
            Guid schemaGuid = new Guid(materialSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(materialSchemaName);   

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddArrayField(materialField, typeof(byte)).SetDocumentation("WarpMaterial serialized as bytes");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Lookup-or-build for the designer document schema, with one byte-array field filled by
        /// WarpDesignerDocument.Serialize.
        /// </summary>
        public static Schema WarpDesignerDocumentSchema()
        {
            Guid schemaGuid = new Guid(wddSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(wddSchemaName);

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddArrayField(wddField, typeof(byte)).SetDocumentation("WarpDesignerDocument serialized as bytes");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Lookup-or-build for the view schema, which holds one simple bool field, so values are
        /// read and written with Get&lt;bool&gt; and Set&lt;bool&gt;.
        /// </summary>
        public static Schema ViewSchema()
        {
            Guid schemaGuid = new Guid(viewSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(viewSchemaName);

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddSimpleField(viewAnalysisField, typeof(bool)).SetDocumentation("True if view is Visual Analysis");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Lookup-or-build for a schema with one bool field that marks a family symbol as excluded
        /// from further export.
        /// </summary>
        public static Schema ExportedStatusSchema()
        {
            Guid schemaGuid = new Guid(exportedStatusSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {

                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(exportedStatusSchemaName);

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddSimpleField(exportedStatusSchemaField, typeof(bool)).SetDocumentation("True to not export family symbol ever again");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Lookup-or-build for a schema with one simple Guid field, read and written with
        /// Get&lt;Guid&gt; and Set&lt;Guid&gt;.
        /// </summary>
        public static Schema VisualCreationGUIDSchema()
        {
            Guid schemaGuid = new Guid(visualCreationGUIDSchemaGuid);
            Schema schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(visualCreationGUIDSchemaName);

                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

                schemaBuilder.AddSimpleField(visualCreationGUIDField, typeof(Guid)).SetDocumentation(visualCreationGUIDField);

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Writes a new entity that holds only the GUID. SetEntity replaces any entity of the same
        /// schema already on the element, so an earlier creation GUID is overwritten. Returns false
        /// without writing when the document is not modifiable, for example when no transaction is
        /// open.
        /// </summary>
        public static bool StoreCreationGuid(Guid guid, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = VisualCreationGUIDSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    entity.Set<Guid>(schema.GetField(visualCreationGUIDField), guid);
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored creation GUID. If the element has none, it generates one, stores it
        /// in its own transaction and returns it, so the first call gives an element a GUID and
        /// later calls return that same value. Because it starts a transaction, it has to be called
        /// while no other transaction is open on the document.
        /// </summary>
        public static Guid RetrieveCreationGUID(Element element)
        {
            Schema schema = VisualCreationGUIDSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(visualCreationGUIDField);
                    return entity.Get<Guid>(field);
                }
                else
                {
                    Guid newGUID = Guid.NewGuid();
                    // The transaction is what makes the document modifiable, so
                    // StoreCreationGuid's IsModifiable check passes. Commit keeps the new entity
                    // in the project.
                    using (Transaction trans = new Transaction(element.Document, "Store Creation GUID"))
                    {
                        trans.Start();
                        StoreCreationGuid(newGUID, element);
                        trans.Commit();
                    }

                    return newGUID;
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Writes a new entity holding the flag, replacing any earlier exported-status entity on
        /// the element. Returns false without writing when the document is not modifiable.
        /// </summary>
        public static bool StoreExportedStatus(Element element, bool exportedStatus)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = ExportedStatusSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    entity.Set<bool>(schema.GetField(exportedStatusSchemaField), exportedStatus);
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored flag, or false when the element has no entity of this schema, so an
        /// element never marked reads the same as one stored with false.
        /// </summary>
        public static bool RetrieveExportedStatus(Element element)
        {
            Schema schema = ExportedStatusSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(exportedStatusSchemaField);
                    return entity.Get<bool>(field);
                }
            }

            return false;
        }



        /// <summary>
        /// Serializes the instance with protobuf-net and stores the bytes as the single field of a
        /// new entity, replacing any earlier one. Returns false without writing when the document
        /// is not modifiable.
        /// </summary>
        public static bool StoreWarpLuminaireInstance(WarpLuminaireInstance instance, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = LuminaireInstanceSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    entity.Set<IList<byte>>(schema.GetField(luminaireInstanceField), SerializeLuminaireInstance(instance));
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the element has no entity of this schema or when the stored array is
        /// empty; otherwise it deserializes the bytes.
        /// </summary>
        public static WarpLuminaireInstance RetrieveWarpLuminaireInstance(Element element)
        {
            byte[] streambuffer = null;

            Schema schema = LuminaireInstanceSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(luminaireInstanceField);
                    // ToArray copies the IList<byte> read from the entity into a byte array, which
                    // is the form DeserializeLuminaireInstance wraps in a MemoryStream.
                    streambuffer = entity.Get<IList<byte>>(field).ToArray();

                    // A zero-length array is treated as no data and is not handed to the
                    // deserializer.
                    if (streambuffer.Count() > 0)
                    {
                        return DeserializeLuminaireInstance(streambuffer);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Both byte arrays go into one entity and are set together by one SetEntity call, so a
        /// later call always replaces the definition and the photometric list together. Returns
        /// false without writing when the document is not modifiable.
        /// </summary>
        public static bool StoreWarpLuminaireSymbol(WarpLuminaireDefinition luminaireDefinition, List<WarpPhotometricData> photometricDataList, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = LuminaireDefinitionSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    
                    entity.Set<IList<byte>>(schema.GetField(luminaireDefinitionField), SerializeLuminaireDefinition(luminaireDefinition));
                    entity.Set<IList<byte>>(schema.GetField(photometricDataListField), SerializePhotometricDataList(photometricDataList));
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a nullable tuple: null when there is no entity or when both arrays are empty.
        /// When either array has bytes, both are deserialized. For example, with a 120-byte
        /// definition and a 0-byte list, the check passes because 120 &gt; 0, and
        /// DeserializePhotometricDataList still runs on the empty list buffer.
        /// </summary>
        public static (WarpLuminaireDefinition, List<WarpPhotometricData>)? RetrieveWarpLuminaireSymbol(Element element)
        {
            Schema schema = LuminaireDefinitionSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    // This local named materialField hides the class constant of the same name
                    // within the block; the field it fetches is luminaireDefinitionField.
                    Field materialField = schema.GetField(luminaireDefinitionField);
                    var luminaireSymbolBytes = entity.Get<IList<byte>>(materialField).ToArray();

                    // The local declared here has the same name as the class constant, so the
                    // right side has to qualify the name with the class to reach the constant
                    // rather than the local being declared.
                    Field photometricDataListField = schema.GetField(ExtensibleStorage.photometricDataListField);
                    var photometricDataBytes = entity.Get<IList<byte>>(photometricDataListField).ToArray();

                    if (luminaireSymbolBytes.Count() > 0 || photometricDataBytes.Count() > 0)
                    {
                        return (DeserializeLuminaireSymbol(luminaireSymbolBytes), DeserializePhotometricDataList(photometricDataBytes));
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Serializes the material with protobuf-net into the material schema's byte field on a new
        /// entity, replacing any earlier one. Returns false without writing when the document is
        /// not modifiable.
        /// </summary>
        public static bool StoreWarpMaterial(WarpMaterial material, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = MaterialSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    entity.Set<IList<byte>>(schema.GetField(materialField), SerializeMaterial(material));
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no material entity or when its byte array is empty; otherwise
        /// it deserializes with DeserializeMaterial.
        /// </summary>
        public static WarpMaterial RetrieveWarpMaterial(Element element)
        {
            byte[] streambuffer = null;

            Schema schema = MaterialSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(materialField);
                    streambuffer = entity.Get<IList<byte>>(field).ToArray();

                    if (streambuffer.Count() > 0)
                    {
                        return DeserializeMaterial(streambuffer);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The bytes come from WarpDesignerDocument's own Serialize method rather than the protobuf
        /// helpers below, and RetrieveWarpDesignerDocument reads them back with the matching
        /// Deserialize.
        /// </summary>
        public static bool StoreWarpDesignerDocument(WarpDesignerDocument designerDoc, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = WarpDesignerDocumentSchema();

                Entity entity = new Entity(schema);

                if (entity != null && entity.IsValid())
                {
                    entity.Set<IList<byte>>(schema.GetField(wddField), designerDoc.Serialize());
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no entity or the stored array is empty; otherwise it passes
        /// the copied bytes to WarpDesignerDocument.Deserialize.
        /// </summary>
        public static WarpDesignerDocument RetrieveWarpDesignerDocument(Element element)
        {
            byte[] streambuffer = null;

            Schema schema = WarpDesignerDocumentSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(wddField);
                    streambuffer = entity.Get<IList<byte>>(field).ToArray();

                    if (streambuffer.Count() > 0)
                    {
                        return WarpDesignerDocument.Deserialize(streambuffer);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes only the designer document entity, since DeleteEntity is given this schema and
        /// leaves entities of other schemas on the element. Returns true after a deletion, and
        /// false when nothing is stored or the document is not modifiable.
        /// </summary>
        public static bool ClearWarpDesignerDocument(Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = WarpDesignerDocumentSchema();

                if (schema != null)
                {
                    Entity entity = element.GetEntity(schema);

                    if (entity != null && entity.IsValid())
                    {
                        element.DeleteEntity(schema);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a new view-schema entity holding the flag, replacing any earlier one. Returns
        /// false without writing when the document is not modifiable.
        /// </summary>
        public static bool StoreVisualAnalysisFlag(bool VisualAnalysis, Element element)
        {
            if (element.Document.IsModifiable)
            {
                Schema schema = ViewSchema();

                Entity entity = new Entity(schema);
                if (entity != null && entity.IsValid())
                {
                    entity.Set<bool>(schema.GetField(viewAnalysisField), VisualAnalysis);
                    element.SetEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored flag, or false when the element has no view-schema entity.
        /// </summary>
        public static bool RetrieveVisualAnalysisFlag(Element element)
        {
            Schema schema = ViewSchema();

            if (schema != null)
            {
                Entity entity = element.GetEntity(schema);

                if (entity != null && entity.IsValid())
                {
                    Field field = schema.GetField(viewAnalysisField);
                    return entity.Get<bool>(field);                    
                }
            }

            return false;
        }

        /// <summary>
        /// protobuf-net writes into the memory stream, and ToArray copies all the written bytes
        /// whatever the stream's position. The using declaration disposes the stream when the
        /// method returns, after the copy has been taken.
        /// </summary>
        private static byte[] SerializeLuminaireInstance(WarpLuminaireInstance instance)
        {
            using var ms = new MemoryStream();           
                Serializer.Serialize(ms, instance);                
                return ms.ToArray();            
        }

        /// <summary>
        /// Reads from a stream over the given buffer. The buffer must hold bytes written for
        /// WarpLuminaireInstance, because the type argument decides how protobuf-net reads them.
        /// </summary>
        public static WarpLuminaireInstance DeserializeLuminaireInstance( byte[] streambuffer)
        {
            using var ms = new MemoryStream(streambuffer);

                return Serializer.Deserialize<WarpLuminaireInstance>(ms);            
        }

        /// <summary>
        /// The whole list is written as one protobuf-net message and read back by
        /// DeserializePhotometricDataList with the same List type.
        /// </summary>
        private static byte[] SerializePhotometricDataList(List<WarpPhotometricData> photometricDataList)
        {
            using var ms = new MemoryStream();

                Serializer.Serialize(ms, photometricDataList);

                return ms.ToArray();            
        }


        /// <summary>
        /// Produces the bytes stored in the luminaireDefinitionField of the luminaire symbol
        /// schema.
        /// </summary>
        public static byte[] SerializeLuminaireDefinition( WarpLuminaireDefinition luminaireSymbol)
        {
            using var ms = new MemoryStream();

                Serializer.Serialize(ms, luminaireSymbol);

                return ms.ToArray();           
        }

        /// <summary>
        /// Reads bytes from luminaireDefinitionField back as a WarpLuminaireDefinition, the same
        /// type SerializeLuminaireDefinition wrote.
        /// </summary>
        public static WarpLuminaireDefinition DeserializeLuminaireSymbol( byte[] streambuffer)
        {
            using var ms = new MemoryStream(streambuffer);

                return Serializer.Deserialize<WarpLuminaireDefinition>(ms);           
        }

        /// <summary>
        /// Reads the photometricDataListField bytes back as a List of WarpPhotometricData, the type
        /// SerializePhotometricDataList wrote.
        /// </summary>
        public static List<WarpPhotometricData> DeserializePhotometricDataList( byte[] streambuffer)
        {
            using var ms = new MemoryStream(streambuffer);

                return Serializer.Deserialize<List<WarpPhotometricData>>(ms);            
        }


        /// <summary>
        /// Produces the bytes that StoreWarpMaterial places in the material schema's byte field.
        /// </summary>
        public static byte[] SerializeMaterial( WarpMaterial warpMaterial)
        {
            using var ms = new MemoryStream();

                Serializer.Serialize(ms, warpMaterial);

                return ms.ToArray();            
        }

        /// <summary>
        /// Reads bytes written by SerializeMaterial back into a WarpMaterial. RetrieveWarpMaterial
        /// calls it only with a non-empty buffer.
        /// </summary>
        public static WarpMaterial DeserializeMaterial(byte[] streambuffer)
        {
            using var ms = new MemoryStream(streambuffer);

                return Serializer.Deserialize<WarpMaterial>(ms);            
        }
    }    
}
