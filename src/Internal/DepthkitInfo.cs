/*
 * Serializable settings record holding blend weights, volume density, a triangle limit, a
 * smoothing radius, a meta file name, two index arrays and an array of per-frame bounds entries.
 */
using System;
using UnityEngine;

namespace DorvaRa.API.Internal
{
	[Serializable]
	internal class DepthkitInfo
	{
		public float weightUnseenFalloffPower = 10.0f;
		public float globalViewDependentGeometryBlendWeight;

		public int volumeDensity = 60;
		public int maxSurfaceTriangles = 0;

		public float surfaceSmoothingRadius = 0.3f;

		public string metaFileName;

		public int[] hidePerspectiveGeometryIndex;
		public int[] hidePerspectiveColorIndex;

		public VolumeBounds[] volumeBounds;
	}

	/// <summary>
	/// Public, unlike DepthkitInfo, pairing a float frame value with a center and size.
	/// </summary>
	[Serializable]
	public class VolumeBounds
	{
		public float frame;
		public Vector3 boundsCenter;
		public Vector3 boundsSize;
	}
}
