using System;

namespace ALVEZO.Avatar.Model
{
    /// <summary>
    /// Describes one named connection setting shown to the user. A new parameter is a string,
    /// hidden and editable, with an empty prompt. Value stays null until it is set, and Name cannot
    /// change after construction.
    /// </summary>
    public class AvatarConnectionParameter
    {
        public AvatarConnectionParameter(string name)
        {
            Name = name;
            DataType = AvatarConnectionParameterDataType.String;
            Prompt = string.Empty;
            Visible = false;
            ReadOnly = false;
        }

        /// <summary>
        /// Gets/sets the data type of the parameter
        /// </summary>
        public AvatarConnectionParameterDataType DataType { get; set; }

        /// <summary>
        /// Gets/sets the name of the parameter
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets/sets the prompt of the parameter
        /// </summary>
        public string Prompt { get; set; }

        /// <summary>
        /// Gets/sets the value of the parameter
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets/sets whether the parameter is visible to the user
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets/sets whether the parameter is readonly to the user
        /// </summary>
        public bool ReadOnly { get; set; }
    }
}
