/*
 * Lays out shaped text as 2D rings. Points are scaled by TextHeight/1000 and shifted by Tracking
 * times the cluster index. Each line is aligned on its own extent and moved down
 * TextHeight*LineSpacing per line, then the whole block is centered on its bounding box.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Geometry;

public static class CadSystemTextGeometry
{
	public static IReadOnlyList<Vector2[]> Rings(CadSystemTextSource source)
	{
		ArgumentNullException.ThrowIfNull(source);
		var scale=source.TextHeight/1000;
		var lines=new List<List<Vector2[]>>(source.Lines.Length);
		foreach(var line in source.Lines)
		{
			var rings=new List<Vector2[]>();
			for(var character=0;character<line.Clusters.Length;character++)
			{
				var shift=character*source.Tracking;
				foreach(var contour in line.Clusters[character].Contours)rings.Add(contour.Select(p=>new Vector2((float)(p.X*scale+shift),(float)(p.Y*scale))).ToArray());
			}
			lines.Add(rings);
		}
		var placed=new List<Vector2[]>();
		for(var index=0;index<lines.Count;index++)
		{
			var line=lines[index];if(line.Count==0)continue;var minimum=line.Min(r=>r.Min(p=>p.X));var maximum=line.Max(r=>r.Max(p=>p.X));
			// "left" puts the line's minimum x at 0, "right" puts its maximum there, and any other
			// string centers it; an empty line is skipped but keeps its vertical slot.
			var x=source.Alignment switch{"left"=>-minimum,"right"=>-maximum,_=>-(minimum+maximum)/2};
			var y=(float)(-index*source.TextHeight*source.LineSpacing);placed.AddRange(line.Select(r=>r.Select(p=>new Vector2(p.X+x,p.Y+y)).ToArray()));
		}
		if(placed.Count==0)return placed;
		var cx=(placed.Min(r=>r.Min(p=>p.X))+placed.Max(r=>r.Max(p=>p.X)))/2;var cy=(placed.Min(r=>r.Min(p=>p.Y))+placed.Max(r=>r.Max(p=>p.Y)))/2;
		return placed.Select(r=>r.Select(p=>new Vector2(p.X-cx,p.Y-cy)).ToArray()).ToArray();
	}
}
