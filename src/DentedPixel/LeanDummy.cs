/*
 * Empty class in the DentedPixel namespace.
 */
using UnityEngine;

namespace DentedPixel{
	public class LeanDummy{
		
	}
}
