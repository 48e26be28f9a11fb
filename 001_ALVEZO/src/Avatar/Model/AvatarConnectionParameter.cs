/*
 * Holds one named script parameter built from a parameter element; its Value replaces [[Name]]
 * tokens in command attributes. The constructor sets String type, an empty prompt, hidden and
 * editable, and leaves Value null until a default is given.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using ALVEZO.Avatar.Model;
using System.ComponentModel;

namespace ALVEZO.Avatar.Model
{
	public class AvatarConnectionParameter
	{
		public AvatarConnectionParameter(String name)
		{
			Name = name;
			DataType = AvatarConnectionParameterDataType.String;
			Prompt = System.String.Empty;
			Visible = false;
			ReadOnly = false;
		}

		public AvatarConnectionParameterDataType DataType { get; set; }
		public String Name { get; private set; }
		public String Prompt { get; set; }
		public String Value { get; set; }
		public bool Visible { get; set; }
		public bool ReadOnly { get; set; }
	}
}
