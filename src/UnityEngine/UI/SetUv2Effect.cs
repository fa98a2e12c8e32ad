using UnityEngine;

namespace UnityEngine.UI
{
	/// <summary>
	/// Writes each vertex's place in the graphic's rect (0..1) into the second UV channel, so a
	/// decal material spans the whole graphic whatever its sprite UVs are.
	/// </summary>
	[AddComponentMenu("UI/Effects/SetUv2Effect", 17)]
	public class SetUv2Effect : BaseMeshEffect
	{
		protected SetUv2Effect()
		{
		}

		public override void ModifyMesh(VertexHelper vh)
		{
			Rect rect = graphic.rectTransform.rect;

			UIVertex vertex = new UIVertex();
			for (int i = 0; i < vh.currentVertCount; i++)
			{
				vh.PopulateUIVertex(ref vertex, i);

				// A zero-sized rect maps every vertex to 0 rather than dividing by zero.
				float u = rect.width > 0 ? (vertex.position.x - rect.xMin) / rect.width : 0;
				float v = rect.height > 0 ? (vertex.position.y - rect.yMin) / rect.height : 0;
				vertex.uv1 = new Vector2(u, v);

				vh.SetUIVertex(vertex, i);
			}
		}
	}
}
