/*
 * Pairs a translation vector with a rotation quaternion in one reference-type holder.
 */
using UnityEngine;


namespace RootMotion
{
	public class TQ
	{
		public Vector3 t; // translation
		public Quaternion q; // quaternion
		
		public TQ(Vector3 translation, Quaternion rotation)
		{
            this.t = translation;
            this.q = rotation;
		}
	}
}
