/*
 * Holds the run outcome, which becomes Errors when a failing step stops a script, and the
 * parameter data type, which is parsed by name from a dataType attribute.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using ALVEZO.Avatar.Model;

namespace ALVEZO.Avatar.Model
{
	public enum AvatarConnectionRunState
	{ 
		Success,
		Errors
	}

	public enum AvatarConnectionParameterDataType
	{ 
		String,
		EmbeddedResourceList,
		File
	}
}
