/*
 * Writes the active Rhino document into a KeyShot .bip stream through native calls. Cameras for
 * views and named views go first. A document group follows, holding one group per visible layer
 * and, inside each, one group per exported object. Objects go out as combined render-mesh triangle
 * objects; breps and extrusions also send one trimmed NURBS object per face, each followed by a
 * material chosen by getMaterial. Every begin call is paired with its end call, and geometry and
 * material setters only run between them. Change detection uses KeyShotPlugin.Instance.LayerDatas:
 * outputObject records each object's new state and compares it with the last run, and outputLayer
 * promotes the new state with update() after its objects and child layers are done.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using Rhino.Render;
using Rhino.Display;
using KeyShotCommand;

using UnsafeMethods = KeyShot.UnsafeNativeMethods;

namespace KeyShot
{
    class KeyShotExport
    {
        /// <summary>
        /// Picks the first source that applies. The order is: the object's own material, then the
        /// layer's render material converted to a plain Material, then the object color if the
        /// color source is ColorFromObject, then the layer color. The result is never null on any
        /// path. The color fallbacks name the material after the color. For example, layer "Walls"
        /// with color (200,10,10) gives "Walls:200:10:10", and an object color of (200,10,10) gives
        /// "Color:200:10:10".
        /// </summary>
        static Material getMaterial(RhinoObject obj, Layer layer)
        {
            Material remappedMat = null;
            bool found = false;
            // The true argument requests the front-face material.
            Rhino.DocObjects.Material mat = obj.GetMaterial(true);         
            // A default material or one with an empty Id counts as no assignment, so the layer and
            // color fallbacks get a chance.
            if (!(mat == null || mat.IsDefaultMaterial || mat.Id == System.Guid.Empty))
            {
                remappedMat = mat;
                found = true;
            }
            if (!found)
            {
                RenderMaterial rndMat = layer.RenderMaterial;
                if (rndMat != null)
                {
                    Rhino.DocObjects.Material simulatedMat = new Rhino.DocObjects.Material();
                    // Converts the render material into a classic Material so outputMaterial can
                    // read its colors and textures like any other material.
                    rndMat.SimulateMaterial(ref simulatedMat, false);
                    if (simulatedMat != null)
                    {
                        remappedMat = simulatedMat;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                // Only an explicit object color is used here; by-layer and every other color
                // source fall through to the layer color below.
                if (obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
                { 
                    remappedMat = new Rhino.DocObjects.Material();
                    remappedMat.DiffuseColor = obj.Attributes.ObjectColor;
                    remappedMat.SpecularColor = Color.White;
                    // With a white specular color and reflectivity 1.0, outputMaterial sends
                    // specular (1,1,1).
                    remappedMat.Reflectivity = 1.0;
                    remappedMat.Shine = 255.0;
                    remappedMat.Name = String.Format("Color:{0}:{1}:{2}", remappedMat.DiffuseColor.R, remappedMat.DiffuseColor.G, remappedMat.DiffuseColor.B);
                    found = true;
                }
            }
            if (!found)
            {
                remappedMat = new Rhino.DocObjects.Material();
                remappedMat.DiffuseColor = layer.Color;
                remappedMat.SpecularColor = Color.White;
                remappedMat.Reflectivity = 1.0;
                remappedMat.Shine = 255.0;
                string layerName = layer.Name;
                remappedMat.Name = String.Format("{0}:{1}:{2}:{3}", layerName, remappedMat.DiffuseColor.R, remappedMat.DiffuseColor.G, remappedMat.DiffuseColor.B);
                found = true;
            }
            return remappedMat;
        }
        /// <summary>
        /// Sends a material to the triangle or NURBS object that is currently open, so it must run
        /// between that object's begin and end calls. Colors are converted from 0–255 bytes to 0–1
        /// floats, so R=128 becomes about 0.502. Specular is the specular color scaled by
        /// Reflectivity: reflectivity 0.5 with a specular channel of 255 gives 0.5. Diffuse, bump
        /// and transparency textures are each sent only if present, enabled and named.
        /// </summary>
        static void outputMaterial(Rhino.DocObjects.Material material)
        {
            string name = "(unnamed)";
            if (!string.IsNullOrEmpty(material.Name))
            {
                name = material.Name;
            }
            UnsafeMethods.setMaterialName(Encoding.UTF8.GetBytes(name));
            UnsafeMethods.setDiffuse(material.DiffuseColor.R / 255.0f, material.DiffuseColor.G / 255.0f, material.DiffuseColor.B / 255.0f);
            UnsafeMethods.setSpecular((float)(material.Reflectivity * material.SpecularColor.R) / 255.0f, (float)(material.Reflectivity * material.SpecularColor.G) / 255.0f, (float)(material.Reflectivity * material.SpecularColor.B) / 255.0f);
            // The texture name is looked up in the document's bitmap table to get a file path; the
            // path is sent only when non-empty, but the scale below is sent either way.
            Texture diffuseTexture = material.GetBitmapTexture();
            if ((diffuseTexture != null) && (diffuseTexture.Enabled) && (diffuseTexture.FileName.Length > 0))
            {
                String diffuseFilename = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(diffuseTexture.FileName, true, out diffuseFilename);
                if (diffuseFilename != null && diffuseFilename.Length > 0)
                {
                    UnsafeMethods.setDiffuseTexture(Encoding.UTF8.GetBytes(diffuseFilename));
                }
                // The scale is the reciprocal of the UVW transform's diagonal: a U entry of 2.0 is
                // sent as 0.5.
                UnsafeMethods.setDiffuseTextureScale(1 / (float)diffuseTexture.UvwTransform[0, 0], 1 / (float)diffuseTexture.UvwTransform[1, 1]);
            }
            Texture bumpTexture = material.GetBumpTexture();
            if ((bumpTexture != null) && (bumpTexture.Enabled) && (bumpTexture.FileName.Length > 0))
            {
                String bumpFilename = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTexture.FileName, true, out bumpFilename);
                if (bumpFilename != null && bumpFilename.Length > 0)
                {
                    UnsafeMethods.setBumpTexture(Encoding.UTF8.GetBytes(bumpFilename));
                }
                UnsafeMethods.setBumpTextureScale(1 / (float)bumpTexture.UvwTransform[0, 0], 1 / (float)bumpTexture.UvwTransform[1, 1]);
            }
            Texture opacityTexture = material.GetTransparencyTexture();
            if ((opacityTexture != null) && (opacityTexture.Enabled) && (opacityTexture.FileName.Length > 0))
            {
                String alphaFilename = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(opacityTexture.FileName, true, out alphaFilename);
                if (alphaFilename != null && alphaFilename.Length > 0)
                {
                    UnsafeMethods.setOpacityTexture(Encoding.UTF8.GetBytes(alphaFilename));
                }
                UnsafeMethods.setOpacityTextureScale(1 / (float)opacityTexture.UvwTransform[0, 0], 1 / (float)opacityTexture.UvwTransform[1, 1]);
            }
        }
        /// <summary>
        /// Appends one mesh to the currently open triangle object. The offset is the number of
        /// vertices already sent for that object. Adding it to each face index lets several meshes
        /// share one vertex list: after a 4-vertex mesh the offset is 4, so the next mesh's vertex
        /// 0 is referenced as 4. Array lengths passed to native code are float or int element
        /// counts, not vertex counts.
        /// </summary>
        static void outputMesh(Mesh mesh, ref int offset)
        {
            // Flattens the vertices to x,y,z triples, so 4 vertices give 12 floats.
            float[] vertices = mesh.Vertices.ToFloatArray();
            UnsafeMethods.addVertices(vertices, vertices.Length);
            List<int> indicesList = new List<int>();
            foreach (MeshFace face in mesh.Faces)
            {
                // A quad A,B,C,D is split into the triangles A,B,C and A,C,D sharing the A–C
                // diagonal.
                if (face.IsQuad)
                {
                    indicesList.Add(face.A + offset);
                    indicesList.Add(face.B + offset);
                    indicesList.Add(face.C + offset);
                    indicesList.Add(face.A + offset);
                    indicesList.Add(face.C + offset);
                    indicesList.Add(face.D + offset);
                }
                else
                {
                    indicesList.Add(face.A + offset);
                    indicesList.Add(face.B + offset);
                    indicesList.Add(face.C + offset);
                }
            }
            int[] indices = indicesList.ToArray();
            UnsafeMethods.addIndices(indices, indices.Length);
            // The offset advances only after this mesh's indices are built, so they use the old
            // base and the next mesh starts after these vertices.
            offset += mesh.Vertices.Count;
            // Normals and texture coordinates are sent as stored; a mesh without them sends empty
            // arrays.
            List<float> normalList = new List<float>();
            foreach (Vector3f normal in mesh.Normals)
            {
                normalList.Add(normal.X);
                normalList.Add(normal.Y);
                normalList.Add(normal.Z);
            }
            float[] normals = normalList.ToArray();
            UnsafeMethods.addNormals(normals, normals.Length);
            List<float> uvsList = new List<float>();
            foreach (Point2f uv in mesh.TextureCoordinates)
            {
                uvsList.Add(uv.X);
                uvsList.Add(uv.Y);
            }
            float[] uvs = uvsList.ToArray();
            UnsafeMethods.addUvs(uvs, uvs.Length);
        }
        /// <summary>
        /// Sends one surface to the open NURBS object: the parameter domains and orders, then both
        /// knot vectors, then the control points. MakeRational gives every control point a weight.
        /// Rhino stores two fewer knots than the full order-plus-count form, so the first and last
        /// knots are each added once more. A cubic (order 4) with 4 points stored as [0,0,0,1,1,1]
        /// is sent as [0,0,0,0,1,1,1,1].
        /// </summary>
        static void outputNURBS(NurbsSurface nurbsSurf)
        {
            nurbsSurf.MakeRational();
            Rhino.Geometry.Interval uDomain = nurbsSurf.Domain(0);
            Rhino.Geometry.Interval vDomain = nurbsSurf.Domain(1);
            UnsafeMethods.setNURBSParams(uDomain[0], uDomain[1], vDomain[0], vDomain[1], nurbsSurf.OrderU, nurbsSurf.OrderV);
            nurbsSurf.KnotsU.SuperfluousKnot(true);
            List<double> knotsUList = new List<double>();
            knotsUList.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; i++)
            {
                knotsUList.Add(nurbsSurf.KnotsU[i]);
            }
            knotsUList.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
            double[] knotsU = knotsUList.ToArray();
            List<double> knotsVList = new List<double>();
            knotsVList.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; i++)
            {
                knotsVList.Add(nurbsSurf.KnotsV[i]);
            }
            knotsVList.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
            double[] knotsV = knotsVList.ToArray();
            UnsafeMethods.addSurfaceKnots(knotsU, knotsU.Length, knotsV, knotsV.Length);
            // Points go out with U varying fastest inside each V row.
            for (int j = 0; j < nurbsSurf.Points.CountV; j++)
            {
                for (int i = 0; i < nurbsSurf.Points.CountU; i++)
                {
                    ControlPoint controlPoint = nurbsSurf.Points.GetControlPoint(i, j);
                    UnsafeMethods.addSurfaceControlPoint(controlPoint.Location.X, controlPoint.Location.Y, controlPoint.Location.Z, controlPoint.Weight);
                }
            }
        }
        /// <summary>
        /// Emits one NURBS object per brep face that converts to a NURBS surface; faces that return
        /// null are skipped. The object is named after the Rhino object, or its layer when unnamed.
        /// For each loop it sends the trim count and an inside flag: 0 for the outer loop, 1 for
        /// every other loop type. For each trim it sends the curve order, the knot vector padded
        /// with repeated end knots as in outputNURBS, the domain, and the control points. Trim
        /// points are sent as X, Y and weight only, because trims live in the face's 2D parameter
        /// space. The same material is resolved and sent for each face.
        /// </summary>
        public static void outputBrep(Brep brep, RhinoObject obj, Layer layer)
        {
            string name = obj.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = layer.Name;
            }
            foreach (BrepFace face in brep.Faces)
            {
                NurbsSurface srf = face.ToNurbsSurface();
                if (srf != null)
                {
                    UnsafeMethods.beginNURBSObject(Encoding.UTF8.GetBytes(name));
                    outputNURBS(srf);
                    foreach (BrepLoop loop in face.Loops)
                    {
                        UnsafeMethods.addTrimCount(loop.Trims.Count);
                        int trimInside = 0;
                        if (loop.LoopType == BrepLoopType.Outer)
                        {
                            trimInside = 0;
                        }
                        else
                        {
                            trimInside = 1;
                        }
                        UnsafeMethods.addTrimInside(trimInside);
                        foreach (BrepTrim trim in loop.Trims)
                        {
                            NurbsCurve curve = trim.ToNurbsCurve();
                            UnsafeMethods.addTrimOrder(curve.Order);
                            List<double> knotsList = new List<double>();
                            knotsList.Add(curve.Knots[0]);
                            for (int k = 0; k < curve.Knots.Count; k++)
                            {
                                knotsList.Add(curve.Knots[k]);
                            }
                            knotsList.Add(curve.Knots[curve.Knots.Count - 1]);
                            double[] knots = knotsList.ToArray();
                            UnsafeMethods.addTrimKnots(knots, knots.Length);
                            UnsafeMethods.addTrimDomain(curve.Domain.Min, curve.Domain.Max);
                            foreach (ControlPoint controlpoint in curve.Points)
                            {
                                UnsafeMethods.addTrimControlPoint(controlpoint.Location.X, controlpoint.Location.Y, controlpoint.Weight);
                            }
                        }
                    }
                    Material remappedMat = getMaterial(obj, layer);
                    outputMaterial(remappedMat);
                    UnsafeMethods.endNURBSObject();
                }
            }
        }
        /// <summary>
        /// Exports the object's render meshes as a single triangle object, named after the object
        /// or, failing that, its layer. When no render mesh exists yet, one is created with default
        /// meshing parameters and the meshes are fetched again. If there are still none, nothing is
        /// emitted. Empty meshes are skipped, but the shared offset keeps the indices of the
        /// remaining meshes consistent.
        /// </summary>
        public static void outputObjectMeshes(RhinoObject obj, Layer layer)
        {
            string name = obj.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = layer.Name;
            }

            Mesh[] meshes = obj.GetMeshes(MeshType.Render);
            if (meshes.Length == 0 && obj.CreateMeshes(MeshType.Render, MeshingParameters.Default, false) > 0)
            {
                meshes = obj.GetMeshes(MeshType.Render);
            }
            if (meshes.Length != 0)
            {
                int offset = 0;
                UnsafeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(name));
                // it is common for Breps to have multiple meshes, make sure those get combined into one
                foreach (Mesh mesh in meshes)
                {
                    if (mesh.Faces.Count == 0)
                    {
                        continue;
                    }
                    outputMesh(mesh, ref offset);
                }
                Material remappedMat = getMaterial(obj, layer);
                outputMaterial(remappedMat);                    
                UnsafeMethods.endTriangleObject();
            }
        }

        /// <summary>
        /// A brep object produces both a triangle object from its render mesh and one NURBS object
        /// per face, all inside the caller's open group.
        /// </summary>
        public static void outputBrepObject(BrepObject brepObject, Layer layer)
        {
            outputObjectMeshes(brepObject, layer);
            outputBrep(brepObject.BrepGeometry, brepObject, layer);
        }

        /// <summary>
        /// Like outputBrepObject, but the NURBS part needs a brep converted from the extrusion. If
        /// neither conversion works, only the mesh is exported.
        /// </summary>
        static void outputExtrusion(ExtrusionObject extObj, Layer layer)
        {
            outputObjectMeshes(extObj, layer);
            Rhino.Geometry.Extrusion extrusion = extObj.ExtrusionGeometry;
            Brep brep = extrusion.ToBrep();
            if (brep == null)
            {
                // Have to use TryConvertBrep() here because Extrusion.ToBrep will not
                // convert a polysurface with holes in it but this function will.
                if (extrusion.HasBrepForm)
                {
                    brep = Brep.TryConvertBrep(extrusion);
                }
            }
            if (brep != null)
            {
                outputBrep(brep, extObj, layer);
            }
        }

        /// <summary>
        /// Exports one object into the currently open layer group and records its state for change
        /// detection. Hidden objects return before anything is recorded. Because update() rebuilds
        /// the layer's cache from the new records, a hidden object drops out and is treated as new
        /// once it is visible again. The object counts as updated if the layer was updated, if it
        /// is not in the last run's cache, or if isUpdated finds a difference. Only then is its
        /// geometry sent; otherwise just its group and flags are emitted. The LayerDatas entry for
        /// the layer must already exist, which outputLayer guarantees.
        /// </summary>
        public static void outputObject(RhinoObject obj, Layer layer, bool layerUpdated)
        {
            if(!obj.Visible)
            {
                return;
            }

            string name = obj.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = layer.Name;
            }
            // The object id is wrapped in parentheses and uppercased, then appended to the name. A
            // name of "Chair" gives "Chair(" followed by the hyphenated id in capitals and ")",
            // which keeps same-named objects apart.
            string uuidStr = String.Format("({0})", obj.Attributes.ObjectId);
            string groupName = String.Format("{0}{1}", name, uuidStr.ToUpper());
            Material remappedMat = getMaterial(obj, layer);

            // no need to skip these
            bool objectUpdated = layerUpdated;
            LayerData layerData = KeyShotPlugin.Instance.LayerDatas[layer.Id];

            ObjectData objData = new ObjectData();
            objData.name = name;
            objData.serialNumber = obj.RuntimeSerialNumber;
            objData.material = remappedMat;

            // populate hashtables for comparision during geometry's next export
            layerData.newObjectDatas[obj.Id] = objData;
            if (!layerData.objectDatas.ContainsKey(obj.Id))
            {
                objectUpdated = true;
            }
            else if (layerData.objectDatas[obj.Id].isUpdated(objData))
            {
                objectUpdated = true;
            }

            ObjectType objType = obj.ObjectType;
            switch (objType)
            {
                // Block definition members are exported recursively with this layer and the
                // caller's layerUpdated, so their states are recorded in this layer's cache. Each
                // member decides for itself whether to resend geometry; this group gets no flags.
                case ObjectType.InstanceReference:
                {
                    InstanceObject instObj = obj as InstanceObject;
                    if (instObj != null)
                    {
                        UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName));
                        // KeyshotVersion below 8 adds an inner group with the plain name; it is
                        // closed before the outer group to keep begin/end pairs nested.
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(name));
                        }
                        int num = instObj.InstanceDefinition.ObjectCount;
                        for (int i = 0; i < num; i++)
                        {
                            outputObject(instObj.InstanceDefinition.Object(i), layer, layerUpdated);
                        }
                        // The instance transform is sent after the members, flattened in
                        // column-major order because rowDominant is false.
                        float[] xform = instObj.InstanceXform.ToFloatArray(false);
                        UnsafeMethods.transform(xform);
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.endGroup();
                        }
                        UnsafeMethods.endGroup();
                    }
                }
                break;
                case ObjectType.Brep:
                {
                    BrepObject brepObj = obj as BrepObject;
                    if (brepObj != null)
                    {
                        UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName));
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(name));
                        }
                        UnsafeMethods.setFlags((Int32)GetObjectGroupFlags(objectUpdated));
                        if (objectUpdated)
                        {
                            outputBrepObject(brepObj, layer);
                        }
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.endGroup();
                        }
                        UnsafeMethods.endGroup();
                    }
                }
                break;
                case ObjectType.Extrusion:
                {
                    ExtrusionObject extObj = obj as ExtrusionObject;
                    if (extObj != null)
                    {
                        UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName));
                        
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(name));
                        }
                        UnsafeMethods.setFlags((Int32)GetObjectGroupFlags(objectUpdated));
                        if (objectUpdated)
                        {
                            outputExtrusion(extObj, layer);
                        }
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.endGroup();
                        }
                        UnsafeMethods.endGroup();
                    }
                }
                break;
                // A mesh object has a single mesh, so the offset starts at 0, and the material
                // computed above is reused.
                case ObjectType.Mesh:
                {
                    MeshObject meshObject = obj as MeshObject;
                    if (meshObject != null)
                    {
                        UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName));
                        
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(name));
                        }
                        UnsafeMethods.setFlags((Int32)GetObjectGroupFlags(objectUpdated));
                        if (objectUpdated)
                        {
                            UnsafeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(name));
                            int offset = 0;
                            outputMesh(meshObject.MeshGeometry, ref offset);
                            outputMaterial(remappedMat);                            
                            UnsafeMethods.endTriangleObject();
                        }
                        if (KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeMethods.endGroup();
                        }
                        UnsafeMethods.endGroup();
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Flags every object group carries, whether or not it changed.
        /// </summary>
        const GroupFlags BASE_OVERWRITE_FLAG = GroupFlags.luxGROUP_NO_COLLAPSE | GroupFlags.luxGROUP_BODY;

        /// <summary>
        /// Only updated objects add REMOVE_UNUSED_OBJECTS; unchanged objects are sent with the base
        /// flags and no geometry.
        /// </summary>
        static GroupFlags GetObjectGroupFlags(bool updated)
        {
            GroupFlags starting_flags = BASE_OVERWRITE_FLAG;
            if (updated)
            {
                starting_flags |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
            }
            return starting_flags;
        }

        /// <summary>
        /// Exports a layer group with its objects, then recurses into child layers, and finally
        /// promotes the layer's cached state. A layer counts as updated if its parent was updated
        /// or it is new. It also counts as updated if its parent id or name changed, or if it was
        /// hidden last run and is visible now; going from visible to hidden does not set it. The
        /// updated state is passed to every object and child layer. For a hidden layer no group is
        /// written and children are not visited, but update() still runs. With no new records, that
        /// empties the object cache, so all its objects count as new when the layer is shown again.
        /// </summary>
        public static void outputLayer(Rhino.DocObjects.Layer layer, bool parentUpdated)
        {
            // deleted and hidden layers do not show up in the KeyShot tree; hidden ones still record their state
            if (layer.IsDeleted)
                return;

            // dirty if visiblibity, name, or other data changed
            // dirty if a new object was added or removed
            // dirty if an object was changed
            // layer data doesn't change very often, including the hash table search diminishes its speed returns
            bool layerUpdated = parentUpdated;

            // consider a layer updated if it is new, or if it is different
            if (!KeyShotPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
            {
                LayerData layerData = new LayerData();
                KeyShotPlugin.Instance.LayerDatas[layer.Id] = layerData;
                // A new layer always counts as updated, so every object on it sends geometry.
                layerUpdated = true;

                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;             
            }
            // check for updates that effect geometry export
            else
            {
                LayerData layerData = KeyShotPlugin.Instance.LayerDatas[layer.Id];

                if (layerData.parentId != layer.ParentLayerId)
                {
                    layerUpdated = true;
                }
                // needed for blocks changing object visiblity
                if (layerData.visibility == false && (layerData.visibility != layer.IsVisible))
                {
                    layerUpdated = true;
                }
                // The cached name starts as "" and is set by update(), so it is never null here.
                if (!layerData.name.Equals(layer.Name))
                {
                    layerUpdated = true;
                }

                // update the current LayerData with current data
                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;
            }
            // only export geometry if the layer is on or a child of an exported layer is on
            if (layer.IsVisible)
            {
                // A Layer consists of many different types of RhinoObjects
                // Make a new group for each layer and add the layer name to it
                UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(layer.Name));
                // Layer groups carry REMOVE_UNUSED_GROUPS rather than the object flags.
                UnsafeMethods.setFlags((Int32)(GroupFlags.luxGROUP_NO_COLLAPSE | GroupFlags.luxGROUP_REMOVE_UNUSED_GROUPS));
                // loop through each object on this layer and add it to the group
                foreach (RhinoObject obj in Rhino.RhinoDoc.ActiveDoc.Objects.FindByLayer(layer))
                {
                    outputObject(obj, layer, layerUpdated);
                }
                // Loop through each child layer and have it output
                // This will add another WorldGroup to the world worldGroup
                if (layer.GetChildren() != null)
                {
                    foreach (Layer childLayer in layer.GetChildren())
                    {
                        outputLayer(childLayer, layerUpdated);
                    }
                }
                UnsafeMethods.endGroup();    
            }
            // Runs after the objects and children have written their new records, so the cache for
            // the next run matches what was just exported.
            KeyShotPlugin.Instance.LayerDatas[layer.Id].update();
        }
        /// <summary>
        /// Emits one camera per open view, taken from its active viewport. The field of view is
        /// derived from the 35mm-equivalent lens length over a 36 mm film width, as 2·atan(36/(2f))
        /// converted to degrees. A 50 mm lens gives 2·atan(0.36) ≈ 0.691 rad ≈ 39.6°.
        /// </summary>
        public static void outputViews(ViewTable views)
        {
            // Loop through all the views in the rhino, selecting which ones to output
            foreach (RhinoView viewinrhino in views)
            {
                // Get the camera from this view
                RhinoViewport camera = viewinrhino.ActiveViewport;
                Point3d loc = camera.CameraLocation;
                Vector3d dir = camera.CameraDirection;
                Vector3d up = camera.CameraUp;
                double fov = 2 * System.Math.Atan(36 / (2 * camera.Camera35mmLensLength)) / (2 * Math.PI) * 360;
                // Output this camera to the bip
                UnsafeMethods.beginCamera(Encoding.UTF8.GetBytes(camera.Name));
                UnsafeMethods.setLocation(loc.X, loc.Y, loc.Z);
                UnsafeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeMethods.setProjection(camera.IsParallelProjection);
                UnsafeMethods.setFov(fov);
                UnsafeMethods.endCamera();
            }
        }

        /// <summary>
        /// Same camera output as outputViews, for each named view, using the named view's name as
        /// the camera name.
        /// </summary>
        public static void outputNamedViews(NamedViewTable namedViews)
        {
            // Loop through all the named views in the rhino, selecting which ones to output
            foreach (Rhino.DocObjects.ViewInfo namedView in namedViews)
            {
                // Get the camera from this named view
                Rhino.DocObjects.ViewportInfo camera = namedView.Viewport;
                Point3d loc = camera.CameraLocation;
                Vector3d dir = camera.CameraDirection;
                Vector3d up = camera.CameraUp;
                double fov = 2 * System.Math.Atan(36 / (2 * camera.Camera35mmLensLength)) / (2 * Math.PI) * 360;
                // Output this camera to the bip
                UnsafeMethods.beginCamera(Encoding.UTF8.GetBytes(namedView.Name));
                UnsafeMethods.setLocation(loc.X, loc.Y, loc.Z);
                UnsafeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeMethods.setProjection(camera.IsParallelProjection);
                UnsafeMethods.setFov(fov);
                UnsafeMethods.endCamera();
            }
        }

        /// <summary>
        /// Writes the complete scene: cameras first, then one document group containing every root
        /// layer. The document name loses its last four characters when it ends in "3dm", so
        /// "Chair.3dm" becomes "Chair"; an unsaved document becomes "Untitled". Root layers are
        /// those with an empty parent id. Each starts with parentUpdated false, so only the layers'
        /// and objects' own state decides what is resent. Deleted layers are returned from the
        /// layer table but skipped by outputLayer.
        /// </summary>
        public static void outputDocument(RhinoDoc doc)
        {
            string docName = "Untitled.3dm";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                docName = doc.Name;
            }
            if (docName.EndsWith("3dm"))
            {
                docName = docName.Remove(docName.Length - 4);
            }
            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);
            UnsafeMethods.beginGroup(Encoding.UTF8.GetBytes(docName));
            UnsafeMethods.setFlags((Int32)GroupFlags.luxGROUP_REMOVE_UNUSED_GROUPS);
            List<Rhino.DocObjects.Layer> masterLayerParents = new List<Rhino.DocObjects.Layer>();
            foreach (Rhino.DocObjects.Layer l in doc.Layers)
            {
                // find root layers and store them
                if (l.ParentLayerId == System.Guid.Empty)
                {
                    masterLayerParents.Add(l);
                }
            }
            // export each root layer
            foreach (Rhino.DocObjects.Layer l in masterLayerParents)
            {
                outputLayer(l, false);
            }
            UnsafeMethods.endGroup();            
        }
    }
}
