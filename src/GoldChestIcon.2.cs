/*
 * Draws line-art icons as a UI mesh. Each ActionIcon maps to polylines laid out on a 64-unit
 * square grid whose y axis points down. OnPopulateMesh scales that grid to fit the rect, flips y,
 * and draws every segment as a quad. It adds a 12-sided disc at every point to give round joins
 * and caps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace Hearthkeeper {
 /// <summary>
 /// Initialize must run to choose an icon. SetVerticesDirty makes the graphic rebuild its mesh with
 /// the new icon and color.
 /// </summary>
 internal sealed class GoldChestIcon:MaskableGraphic { private ActionIcon _icon; internal void Initialize(ActionIcon icon){_icon=icon;color=new Color32(232,153,40,255);raycastTarget=false;SetVerticesDirty();}
 /// <summary>
 /// An icon missing from Paths leaves an empty mesh. Scaling by the smaller side keeps the icon
 /// square. Example: for a 32x48 rect, scale is 0.5 and the stroke radius is 0.9. Path point
 /// (24,22) then lands at center + (-16,16) + (12,-11) = center + (-4,5).
 /// </summary>
 protected override void OnPopulateMesh(VertexHelper mesh){mesh.Clear(); if(!Paths.TryGetValue(_icon,out var paths))return; var r=GetPixelAdjustedRect(); float scale=Mathf.Min(r.width,r.height)/64f; float radius=1.8f*scale; var origin=r.center+new Vector2(-32f,32f)*scale; foreach(var path in paths){Vector2 prev=Vector2.zero; for(int i=0;i<path.Length;i+=2){var point=origin+new Vector2(path[i],-path[i+1])*scale; if(i>0)Segment(mesh,prev,point,radius); Disc(mesh,point,radius); prev=point;}}}
 /// <summary>
 /// The quad is offset by the unit normal times radius on each side, making the stroke 2×radius
 /// wide. Two triangles cover it.
 /// </summary>
 private void Segment(VertexHelper mesh,Vector2 a,Vector2 b,float radius){var direction=(b-a).normalized; var normal=new Vector2(-direction.y,direction.x)*radius; int start=mesh.currentVertCount; mesh.AddVert(a-normal,color,Vector2.zero); mesh.AddVert(a+normal,color,Vector2.zero); mesh.AddVert(b+normal,color,Vector2.zero); mesh.AddVert(b-normal,color,Vector2.zero); mesh.AddTriangle(start,start+1,start+2); mesh.AddTriangle(start,start+2,start+3);}
 /// <summary>
 /// A triangle fan around the center point; the modulo joins the last rim vertex back to the first.
 /// </summary>
 private void Disc(VertexHelper mesh,Vector2 center,float radius){int first=mesh.currentVertCount; mesh.AddVert(center,color,Vector2.zero); const int segments=12; for(int i=0;i<segments;i++){float angle=i*Mathf.PI*2f/segments; mesh.AddVert(center+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*radius,color,Vector2.zero);} for(int i=0;i<segments;i++)mesh.AddTriangle(first,first+1+i,first+1+((i+1)%segments)); }
 /// <summary>
 /// Each array holds flat x,y pairs traced in order. An outline that closes repeats its first point
 /// at the end.
 /// </summary>
 internal static readonly Dictionary<ActionIcon,float[][]> Paths=new Dictionary<ActionIcon,float[][]>{
  [ActionIcon.StoreMatching]=new[]{new float[]{24,22,20,27,20,44,24,49,40,49,44,44,44,27,40,22,24,22},new float[]{27,22,27,18,30,15,34,15,37,18,37,22},new float[]{27,31,37,31},new float[]{18,27,10,27,10,38},new float[]{6,34,10,38,14,34}},
  [ActionIcon.SortInventory]=new[]{new float[]{14,28,18,23,42,23,46,28,46,54,42,58,18,58,14,54,14,28},new float[]{23,23,23,18,27,14,35,14,39,18,39,23},new float[]{20,39,40,39},new float[]{56,15,56,56},new float[]{50,21,56,15,62,21},new float[]{50,50,56,56,62,50}},
  [ActionIcon.Recycle]=new[]{new float[]{19,25,24,18,34,15,44,19,49,26},new float[]{42,24,49,26,48,19},new float[]{45,39,40,47,30,50,20,46,15,38},new float[]{22,40,15,38,16,45}},
  [ActionIcon.Trash]=new[]{new float[]{18,24,21,55,43,55,46,24},new float[]{14,22,50,22},new float[]{25,22,27,16,37,16,39,22},new float[]{27,30,28,48},new float[]{37,30,36,48}},
  [ActionIcon.StoreAll]=new[]{new float[]{18,27,12,34,10,53,14,57,48,57,52,53,50,34,44,27,18,27},new float[]{19,27,19,23,25,19},new float[]{17,37,45,37,45,55},new float[]{35,44,35,55},new float[]{32,29,32,5},new float[]{24,13,32,5,40,13}},
  [ActionIcon.Consolidate]=new[]{new float[]{19,29,45,29,45,51,19,51,19,29},new float[]{19,36,45,36},new float[]{28,29,28,21,36,21,36,29},new float[]{3,36,14,36},new float[]{8,30,14,36,8,42},new float[]{61,36,50,36},new float[]{56,30,50,36,56,42}},
  [ActionIcon.Rules]=new[]{new float[]{7,15,35,15},new float[]{43,15,57,15},new float[]{7,32,18,32},new float[]{26,32,57,32},new float[]{7,49,29,49},new float[]{37,49,57,49},new float[]{35,12,43,12,43,18,35,18,35,12},new float[]{18,29,26,29,26,35,18,35,18,29},new float[]{29,46,37,46,37,52,29,52,29,46}},
  [ActionIcon.Restock]=new[]{new float[]{19,28,23,36,13,49,13,54,19,58,45,58,51,54,51,49,41,36,45,28},new float[]{19,28,26,31,38,31,45,28},new float[]{23,36,41,36},new float[]{32,5,32,25},new float[]{24,17,32,25,40,17}},
  [ActionIcon.SortChest]=new[]{new float[]{5,26,9,17,39,17,43,26,43,55,5,55,5,26},new float[]{5,29,43,29},new float[]{11,36,17,36,17,48,11,48,11,36},new float[]{28,36,36,36,36,48,28,48,28,36},new float[]{55,14,55,53},new float[]{49,20,55,14,61,20},new float[]{49,47,55,53,61,47}}
 };
}}
