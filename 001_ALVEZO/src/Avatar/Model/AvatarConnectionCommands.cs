/*
 * Loads an XML script of device steps and runs it against an IAvatarConnection. Load picks an
 * external file beside the assembly or an embedded resource, then reads the title, parameters and
 * description. ExecuteAll walks the root's child elements in order through ExecuteFrom, which
 * dispatches each one by name to a handler. Each handler returns the element to continue from, or
 * null to stop the run; query, messageBox and reconnect call ExecuteFrom again for nested or
 * remaining steps. Parameter values replace [[name]] tokens in attributes before use, and
 * RunState, Aborted and processingStep are shared across the nested calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using ALVEZO.Avatar.Model;
using System.ComponentModel;

namespace ALVEZO.Avatar.Model
{
	public class AvatarConnectionCommands
	{
		private IAvatarConnection connection;
		private XmlDocument xmlDoc;
		/// <summary>
		/// Counts each element whose handler let the run continue, including unhandled ones such as
		/// parameter, and keeps counting inside nested runs. ErrorCode reports it, so a stop on the
		/// first element reads Step 0.
		/// </summary>
		private int processingStep = 0;
		private const string COMMAND_ELEMENT_NAME = "command";
		private const string COMMAND_ATTRIBUTE_NAME = "command";
		private const string SUCCESS_PROMPT_ATTRIBUTE_NAME = "successPrompt";
		private const string ERROR_PROMPT_ATTRIBUTE_NAME = "errorPrompt";
		private const string CHECK_ELEMENT_NAME = "check";
		private const string INCLUDE_ATTRIBUTE_NAME = "includes";
		private const string RECONNECT_ELEMENT_NAME = "reconnect";
		private const string WAITDISCONNECT_ELEMENT_NAME = "waitDisconnect";
		private const string PARAMETER_ELEMENT_NAME = "parameter";
		private const string NAME_ATTRIBUTE_NAME = "name";
		private const string DEFAULT_ATTRIBUTE_NAME = "default";
		private const string DATATYPE_ATTRIBUTE_NAME = "dataType";
		private const string VISIBLE_ATTRIBUTE_NAME = "visible";
		private const string READ_ONLY_ATTRIBUTE_NAME = "readOnly";
		private const string SUPPRESSMESSAGES_ATTRIBUTE_NAME = "suppressmessages";
		private const string MESSAGE_ELEMENT_NAME = "message";
		private const string MESSAGE_BOX_ELEMENT_NAME = "messageBox";
		private const string MESSAGE_ATTRIBUTE_NAME = "message";
		private const string QUERY_ELEMENT_NAME = "query";
		private const string PROMPT_ATTRIBUTE_NAME = "prompt";
		private const string QUIT_ON_CANCEL_ATTRIBUTE_NAME = "quitOnCancel";
		private const string STOP_ON_ERROR_ATTRIBUTE_NAME = "stopOnError";
		private const string UNPACK_ELEMENT_NAME = "unpack";
		private const string RESOURCE_ATTRIBUTE_NAME = "resource";
		private const string TRANSFER_FILE_ELEMENT_NAME = "transfer";
		private const string LOCAL_FILE_ATTRIBUTE_NAME = "localFile";
		private const string RELATIVE_PATH_ATTRIBUTE_NAME = "relativePath";
		private const string DESTINATION_FILE_ATTRIBUTE_NAME = "destinationFile";
		private const string VERSION_CHECK_ELEMENT_NAME = "versionCheck";
		private const string VALUE_ATTRIBUTE_NAME = "value";
		private const string COMPARISON_ATTRIBUTE_NAME = "comparison";
		private const string SET_REGION_ELEMENT_NAME = "setRegion";
		private const string REGION_ELEMENT_NAME = "region";
		private const string PREFIX_ATTRIBUTE_NAME = "prefix";
		private const string REGION_ATTRIBUTE_NAME = "region";
		private const string ECHO_RESOURCE_ELEMENT_NAME = "echoResource";
		private const string RESOURCE_PATH_ATTRIBUTE_NAME = "resourcePath";
		private const string OUTPUT_ATTRIBUTE_NAME = "output";

		public AvatarConnectionCommands(IAvatarConnection conn)
		{
			connection = conn;
			Parameters = new ObservableCollection<AvatarConnectionParameter>();
		}

		public bool Aborted { get; private set; }
		public String ApplicationName { get; private set; }
		public string CommandPath { get; private set; }
		public IAvatarConnection Connection { get { return connection; } }
		public string ErrorCode { get { return "Step " + processingStep.ToString(); } }
		/// <summary>
		/// True once Load has read a non-empty document; before any Load, xmlDoc is null and this
		/// is false.
		/// </summary>
		public bool Loaded { get { return xmlDoc != null && xmlDoc.OuterXml != string.Empty; } }
		public ObservableCollection<AvatarConnectionParameter> Parameters { get; private set; }
		/// <summary>
		/// Set back to Success by ExecuteAll and to Errors when a failing step stops the run, so
		/// callers read it after ExecuteAll returns.
		/// </summary>
		public AvatarConnectionRunState RunState { get; set; }
		public String Title { get; private set; }
		public String Description { get; private set; }

		/// <summary>
		/// Only sets a flag. ExecuteFrom checks it after each element finishes, so a command that
		/// is already running is not interrupted.
		/// </summary>
		public void Abort()
		{
			Aborted = true;
		}

		/// <summary>
		/// Resets the abort flag, step count and RunState, then runs from the first element child
		/// of the root. Load must have been called first, because xmlDoc is read directly.
		/// Top-level parameter, title and description elements are walked too, but they match no
		/// handler.
		/// </summary>
		public void ExecuteAll()
		{
			Aborted = false;
			processingStep = 0;
			RunState = AvatarConnectionRunState.Success;
			if (xmlDoc.DocumentElement.ChildNodes.Count > 0)
			{
				XmlElement xmlElem = GetNextXmlElement(xmlDoc.DocumentElement.ChildNodes[0]);
				ExecuteFrom(xmlElem);
			}
		}

		/// <summary>
		/// Prefers a file named after the assembly's simple name, e.g. Foo.xml beside Foo.dll, over
		/// embedded resources. commandFile is used only when that file is absent, selecting
		/// Foo.Commands.&lt;commandFile&gt; instead of Foo.Commands.Commands.xml. Returns false
		/// when neither source yields any XML.
		/// </summary>
		public bool Load(string commandFile)
		{
			bool success = true;
			xmlDoc = new XmlDocument();
			//Read the XML
			Assembly assem = Assembly.GetExecutingAssembly();
			String codeBase = assem.CodeBase;

			// The simple assembly name is the text before the first comma of the full name.
			ApplicationName = assem.FullName.Substring(0, assem.FullName.IndexOf(","));

			FileInfo info = new FileInfo(codeBase.Substring("file:///".Length));
			String xmlPath = info.DirectoryName;
			if (File.Exists(xmlPath + "/" + ApplicationName + ".xml"))
			{
				xmlDoc.Load(xmlPath + "/" + ApplicationName + ".xml");
				CommandPath = ApplicationName + ".xml";
			}
			else
			{
				String resName = ApplicationName + ".Commands.Commands.xml";
				CommandPath = "Internal";

				if (!String.IsNullOrEmpty(commandFile))
				{
					resName = ApplicationName + ".Commands." + commandFile;
					CommandPath = "Internal " + commandFile;
				}

				// A resource that is not found gives null, which leaves xmlDoc empty so that Load
				// returns false.
				Stream manifestStream = assem.GetManifestResourceStream(resName);
				if (manifestStream != null)
				{
					using (StreamReader reader = new StreamReader(manifestStream))
					{
						//Make data available 
						String txtXML = reader.ReadToEnd();
						xmlDoc.LoadXml(txtXML);
					}
				}
			}

			if (xmlDoc.OuterXml != string.Empty)
			{
				LoadTitle();
				// Parameters load before the description so that [[name]] tokens in the
				// description expand to their default values.
				LoadParameters();
				LoadDescription();
			}
			else
			{
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Replaces each [[Name]] token with that parameter's Value, in collection order; e.g. with
		/// Dir set to tmp, "cd /[[Dir]]" becomes "cd /tmp". A value that itself holds a later
		/// parameter's token is expanded too. A null Value removes the token, because
		/// String.Replace treats null as empty.
		/// </summary>
		private string ApplyParameterSubstitution(string input)
		{
			string applied = input;

			for (int i = 0; i < Parameters.Count; i++)
			{
				applied = applied.Replace("[[" + Parameters[i].Name + "]]", Parameters[i].Value);
			}
			return applied;
		}

		/// <summary>
		/// Shows successPrompt as an information box or errorPrompt as an error box, after
		/// substitution. Nothing appears when the matching attribute is absent.
		/// </summary>
		private void DisplayPrompt(XmlElement commandElement, bool success)
		{
			if (success)
			{
				XmlAttribute successPrompt = commandElement.GetAttributeNode(SUCCESS_PROMPT_ATTRIBUTE_NAME);

				if (successPrompt != null)
				{
					MessageBox.Show(ApplyParameterSubstitution(successPrompt.Value), ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			else
			{
				XmlAttribute errorPrompt = commandElement.GetAttributeNode(ERROR_PROMPT_ATTRIBUTE_NAME);

				if (errorPrompt != null)
				{
					MessageBox.Show(ApplyParameterSubstitution(errorPrompt.Value), ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Runs the command attribute after substitution, passing the includes text of each direct
		/// check child as the expected-output tests. Success continues with the same element, and
		/// failure goes to HandleStopOnError. An element without a command attribute is skipped and
		/// the run carries on.
		/// </summary>
		private XmlElement ExecuteCommandElement(XmlElement commandElement)
		{
			if (commandElement.Name == COMMAND_ELEMENT_NAME)
			{
				XmlAttribute command = commandElement.GetAttributeNode(COMMAND_ATTRIBUTE_NAME);

				if (command != null)
				{
					String commandString = ApplyParameterSubstitution(command.Value);
					List<string> testString = new List<string>();

					// lookup command elements
					if (commandElement.HasChildNodes)
					{
						for (int i = 0; i < commandElement.ChildNodes.Count; i++)
						{
							XmlElement check = commandElement.ChildNodes[i] as XmlElement;

							//Check is correct element
							if (check != null && check.Name == CHECK_ELEMENT_NAME)
							{
								// Check has command
								XmlAttribute includes = check.GetAttributeNode(INCLUDE_ATTRIBUTE_NAME);

								if (includes != null)
								{
									testString.Add(ApplyParameterSubstitution(includes.Value));
								}
							}
						}
					}

					// Append space for last wget string in commandline
					if (commandString.StartsWith("wget "))
					{
						commandString += " ";
					}

					bool commandSuccess = connection.ExecuteCommand(commandString, testString.ToArray());
					DisplayPrompt(commandElement, commandSuccess);

					if (!commandSuccess)
					{
						commandElement = HandleStopOnError(commandElement);
					}
				}
			}

			return commandElement;
		}

		/// <summary>
		/// Reads the embedded resource named ApplicationName plus resourcePath and writes its text
		/// to the output path on the device with a shell echo. The two names are joined with no
		/// separator, so resourcePath must begin with its own. Without both attributes nothing runs
		/// and the run continues.
		/// </summary>
		private XmlElement ExecuteEchoResourceElement(XmlElement commandElement)
		{
			XmlElement retNextElement = commandElement;

			//Check is correct element
			if (commandElement.Name == ECHO_RESOURCE_ELEMENT_NAME)
			{
				XmlAttribute suppressMessagesElem = commandElement.GetAttributeNode(SUPPRESSMESSAGES_ATTRIBUTE_NAME);

				if (suppressMessagesElem != null && suppressMessagesElem.Value == "true")
				{
					connection.SuppressMessages = true;
				}

				//Check has resource and output paths
				XmlAttribute resourcePath = commandElement.GetAttributeNode(RESOURCE_PATH_ATTRIBUTE_NAME);
				XmlAttribute outputElem = commandElement.GetAttributeNode(OUTPUT_ATTRIBUTE_NAME);

				// Has resource, check has output
				if (resourcePath != null && outputElem != null)
				{
					//Get embedded resource path
					Assembly assem = Assembly.GetExecutingAssembly();
					string resName = this.ApplicationName + ApplyParameterSubstitution(resourcePath.Value);
					String output = ApplyParameterSubstitution(outputElem.Value);

					string output_StreamContents = string.Empty;
					using (Stream manifestStream = assem.GetManifestResourceStream(resName))
					{
						using (StreamReader reader = new StreamReader(manifestStream))
						{
							//Make data available 
							output_StreamContents = reader.ReadToEnd();
						}
					}

					// The content goes inside single quotes, and each quote in it becomes '\'' to
					// close, escape and reopen the quoting; e.g. it's is sent as 'it'\''s'.
					string commandstring = "echo '" + output_StreamContents.Replace("'", "'\\''") + "' > " + output + System.Environment.NewLine;
					bool commandSuccess = connection.ExecuteCommand(commandstring, null);

					DisplayPrompt(commandElement, commandSuccess);

					if (!commandSuccess)
					{
						retNextElement = HandleStopOnError(commandElement);
					}
				}

				// Cleared here as well as in ExecuteFrom, so the flag does not outlive this
				// element.
				connection.SuppressMessages = false;
			}
			return retNextElement;
		}

		/// <summary>
		/// Runs elements one after another, from xmlElem along its siblings, until a handler
		/// returns null, the siblings run out or Abort is requested. A handler returns the element
		/// it handled to mean continue, so the next step is that element's next sibling element.
		/// The loop ends only when xmlElem is null, so the return value is always null.
		/// ExecuteReconnectElement passes that null back so that its caller's loop stops too.
		/// </summary>
		private XmlElement ExecuteFrom(XmlElement xmlElem)
		{
			// xml element is not null and can be handled - we check if processing this element sets to null to abort
			while (xmlElem != null)
			{
				XmlAttribute suppressMessagesElem = xmlElem.GetAttributeNode(SUPPRESSMESSAGES_ATTRIBUTE_NAME);

				if (suppressMessagesElem != null && suppressMessagesElem.Value == "true")
				{
					// Set before dispatch so the handler's own log output is suppressed, and
					// cleared again after the handler returns.
					connection.SuppressMessages = true;
				}

				if (xmlElem.Name == COMMAND_ELEMENT_NAME)
				{
					xmlElem = ExecuteCommandElement(xmlElem);
				}
				else if (xmlElem.Name == RECONNECT_ELEMENT_NAME)
				{
					xmlElem = ExecuteReconnectElement(xmlElem);
				}
				else if (xmlElem.Name == WAITDISCONNECT_ELEMENT_NAME)
				{
					xmlElem = ExecuteWaitDisconnectElement(xmlElem);
				}
				else if (xmlElem.Name == MESSAGE_ELEMENT_NAME)
				{
					xmlElem = ExecuteMessageElement(xmlElem);
				}
				else if (xmlElem.Name == MESSAGE_BOX_ELEMENT_NAME)
				{
					xmlElem = ExecuteMessageBoxElement(xmlElem);
				}
				else if (xmlElem.Name == QUERY_ELEMENT_NAME)
				{
					xmlElem = ExecuteQueryElement(xmlElem);
				}
				else if (xmlElem.Name == UNPACK_ELEMENT_NAME)
				{
					xmlElem = ExecuteUnpackElement(xmlElem);
				}
				else if (xmlElem.Name == TRANSFER_FILE_ELEMENT_NAME)
				{
					xmlElem = ExecuteTransferFileElement(xmlElem);
				}
				else if (xmlElem.Name == VERSION_CHECK_ELEMENT_NAME)
				{
					xmlElem = ExecuteVersionCheckElement(xmlElem);
				}
				else if (xmlElem.Name == SET_REGION_ELEMENT_NAME)
				{
					xmlElem = ExecuteSetRegionElement(xmlElem);
				}
				else if (xmlElem.Name == ECHO_RESOURCE_ELEMENT_NAME)
				{
					xmlElem = ExecuteEchoResourceElement(xmlElem);
				}

				// Clear any suppress messages flag
				connection.SuppressMessages = false;

				// Continue to next node if !Aborted
				if (xmlElem != null)
				{
					processingStep++;
					// Non-element siblings such as comments and whitespace are skipped.
					xmlElem = GetNextXmlElement(xmlElem.NextSibling);
				}

				// Checked after the element and after moving on, so an abort requested during an
				// element stops the run before the next element starts.
				if (Aborted)
				{
					connection.LogMessage("Aborting execution");
					xmlElem = null;
				}
			}

			// Pumps pending window messages once the run or nested run ends.
			Application.DoEvents();

			return xmlElem;
		}

		/// <summary>
		/// Writes the message attribute, after substitution, to the connection log and always
		/// continues.
		/// </summary>
		private XmlElement ExecuteMessageElement(XmlElement commandElement)
		{
			XmlElement retNextElement = commandElement;
			//Check is correct element
			if (commandElement.Name == MESSAGE_ELEMENT_NAME)
			{
				// Check has message
				XmlAttribute message = commandElement.GetAttributeNode(MESSAGE_ATTRIBUTE_NAME);

				if (message != null)
				{
					connection.LogMessage(ApplyParameterSubstitution(message.Value));
				}
			}

			return retNextElement;
		}

		/// <summary>
		/// Shows the prompt on the WPF dispatcher thread, then runs the child elements as a nested
		/// sequence once OK is pressed. Invoke waits for the delegate, so result is set before it
		/// is returned. If RunState is Errors after the nested run, the outer run stops too. The
		/// prompt text is shown without parameter substitution.
		/// </summary>
		private XmlElement ExecuteMessageBoxElement(XmlElement promptElement)
		{
			XmlElement result = promptElement;

			//Check is correct element
			if (promptElement.Name == MESSAGE_BOX_ELEMENT_NAME)
			{
				XmlAttribute promptAttr = promptElement.GetAttributeNode(PROMPT_ATTRIBUTE_NAME);

				if (promptAttr != null)
				{
					System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						if (MessageBox.Show(promptAttr.Value, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.OK)
						{
							if (promptElement.ChildNodes.Count > 0)
							{
								XmlElement xmlElem = GetNextXmlElement(promptElement.ChildNodes[0]);
								ExecuteFrom(xmlElem);

								// handle StopOnError flag
								if (RunState == AvatarConnectionRunState.Errors)
								{
									result = null;
								}
							}
						}
					}));
				}
			}

			return result;
		}

		/// <summary>
		/// Asks a Yes/No question. Yes runs the child elements as a nested sequence and stops the
		/// outer run if that leaves RunState at Errors. No stops the run only when quitOnCancel is
		/// true in any letter case, and RunState then stays as it was.
		/// </summary>
		private XmlElement ExecuteQueryElement(XmlElement queryElement)
		{
			XmlElement retNextElement = queryElement;
			//Check is correct element
			if (queryElement.Name == QUERY_ELEMENT_NAME)
			{
				//Check has prompt
				XmlAttribute promptAttr = queryElement.GetAttributeNode(PROMPT_ATTRIBUTE_NAME);

				if (promptAttr != null)
				{
					if (MessageBox.Show(promptAttr.Value, ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						if (queryElement.ChildNodes.Count > 0)
						{
							XmlElement xmlElem = GetNextXmlElement(queryElement.ChildNodes[0]);
							ExecuteFrom(xmlElem);

							// handle StopOnError flag
							if (RunState == AvatarConnectionRunState.Errors)
							{
								retNextElement = null;
							}
						}
					}
					else
					{
						XmlAttribute quitOnCancel = queryElement.GetAttributeNode(QUIT_ON_CANCEL_ATTRIBUTE_NAME);

						if (quitOnCancel != null && quitOnCancel.Value.ToUpper().Equals("TRUE"))
						{
							retNextElement = null;
						}
					}
				}
			}
			return retNextElement;
		}

		/// <summary>
		/// Disconnects, pauses ten seconds, waits up to two minutes for the device and connects
		/// again, then runs every remaining sibling through a nested ExecuteFrom. That call returns
		/// null, so the outer loop stops instead of running those siblings twice. If waiting or
		/// connecting fails, the element itself is returned and the outer loop moves on to the next
		/// sibling.
		/// </summary>
		private XmlElement ExecuteReconnectElement(XmlElement commandElement)
		{
			XmlElement retNextElement = commandElement;
			//Check is correct element
			if (commandElement.Name == RECONNECT_ELEMENT_NAME)
			{
				//Close down
				connection.Disconnect();
				connection.LogMessage("Reconnecting to " + connection.HostName);

				Wait(10000);

				if (connection.WaitConnection(new TimeSpan(0, 2, 0)) && connection.Connect())
				{
					connection.LogMessage("Reconnected to " + connection.HostName);

					//Step onto the next command
					retNextElement = ExecuteFrom(GetNextXmlElement(commandElement.NextSibling));
				}

				// Handle Abort of reconnect
				if (Aborted)
				{
					retNextElement = null;
				}
			}

			return retNextElement;
		}

		/// <summary>
		/// Reads the serial number from the device, takes the text after the first '=' with
		/// whitespace trimmed, and uses the first region child whose prefix starts that value. E.g.
		/// the output serial=AB12 with a region prefix of AB sends set-country with that region's
		/// region attribute. Success needs a reply containing ok. No '=', no match, a match without
		/// a region attribute or a reply without ok all count as failure and go to
		/// HandleStopOnError.
		/// </summary>
		private XmlElement ExecuteSetRegionElement(XmlElement commandElement)
		{
			if (commandElement.Name == SET_REGION_ELEMENT_NAME)
			{
				bool successfulCountryCodeSet = false;
				string serialInformation = connection.ExecuteCommandWithOutput("FactoryTest get serialnumber");

				if (!String.IsNullOrEmpty(serialInformation))
				{
					int splt = serialInformation.IndexOf("=");

					if (splt > -1)
					{
						string serialValue = serialInformation.Substring(splt + 1).Trim();
						XmlNodeList regionList = commandElement.SelectNodes(REGION_ELEMENT_NAME);

						foreach (XmlElement region in regionList)
						{
							XmlAttribute prefix = region.GetAttributeNode(PREFIX_ATTRIBUTE_NAME);

							// The first prefix match ends the search whether the set succeeds or
							// not, so later regions are never tried.
							if (prefix != null && serialValue.StartsWith(prefix.Value))
							{
								XmlAttribute regionAttribute = region.GetAttributeNode(REGION_ATTRIBUTE_NAME);

								if (regionAttribute == null)
								{
									break;
								}

								string wificonnect = connection.ExecuteCommandWithOutput("FactoryTest wifi set-country " + regionAttribute.Value);

								if (!wificonnect.Contains("ok"))
								{
									break;
								}
								successfulCountryCodeSet = true;
								break;
							}
						}
					}
				}

				DisplayPrompt(commandElement, successfulCountryCodeSet);

				if (!successfulCountryCodeSet)
				{
					commandElement = HandleStopOnError(commandElement);
				}
			}

			return commandElement;
		}

		/// <summary>
		/// Sends localFile to destinationFile on the device, both after substitution. With
		/// relativePath true, localFile is joined to the assembly's directory with a backslash. A
		/// failed transfer sets Errors and stops the run whatever stopOnError says, and missing
		/// attributes skip the element.
		/// </summary>
		private XmlElement ExecuteTransferFileElement(XmlElement transferElement)
		{
			XmlElement retNextElement = transferElement;
			//Check is correct element
			if (transferElement.Name == TRANSFER_FILE_ELEMENT_NAME)
			{
				XmlAttribute localFileAttribute = transferElement.GetAttributeNode(LOCAL_FILE_ATTRIBUTE_NAME);

				if (localFileAttribute != null)
				{
					XmlAttribute destinationFileAttribute = transferElement.GetAttributeNode(DESTINATION_FILE_ATTRIBUTE_NAME);

					if (destinationFileAttribute != null)
					{
						string path = ApplyParameterSubstitution(localFileAttribute.Value);
						XmlAttribute relativeFlagAttribute = transferElement.GetAttributeNode(RELATIVE_PATH_ATTRIBUTE_NAME);

						// Convert.ToBoolean accepts only true or false, in any letter case, and
						// throws on other text.
						if (relativeFlagAttribute != null && System.Convert.ToBoolean(relativeFlagAttribute.Value))
						{
							//Relative path. Prefix with base path
							FileInfo info = new FileInfo(Assembly.GetExecutingAssembly().Location);
							path = info.DirectoryName + "\\" + path;
						}

						if (!connection.TransferFile(path, ApplyParameterSubstitution(destinationFileAttribute.Value)))
						{
							RunState = AvatarConnectionRunState.Errors;
							retNextElement = null;
						}
					}
				}
			}
			return retNextElement;
		}

		/// <summary>
		/// Copies the embedded resource ApplicationName.Files.&lt;resource&gt; to a file of the
		/// same name in the current working directory, replacing any existing file. It always
		/// returns the element, so the run continues.
		/// </summary>
		private XmlElement ExecuteUnpackElement(XmlElement unpackElement)
		{
			XmlElement retNextElement = unpackElement;

			//Check is correct element
			if (unpackElement.Name == UNPACK_ELEMENT_NAME)
			{
				//Check has resource
				XmlAttribute resource = unpackElement.GetAttributeNode(RESOURCE_ATTRIBUTE_NAME);

				if (resource != null)
				{
					string resourceString = ApplyParameterSubstitution(resource.Value);
					Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(this.ApplicationName + ".Files." + resourceString);
					FileStream output = new FileStream(resourceString, FileMode.Create);
					resourceStream.CopyTo(output);
					output.Flush();
					output.Close();
				}
			}

			return retNextElement;
		}

		/// <summary>
		/// Reads the device's version text, finds the first "0.100", skips six characters from its
		/// start and parses the next three as a number; e.g. "0.100.042" gives 42. That number is
		/// compared with value using EQ, LE, LT, GE or GT in any case. A passing comparison
		/// continues, and any other outcome, including an unknown comparison, counts as failure.
		/// </summary>
		private XmlElement ExecuteVersionCheckElement(XmlElement versionElement)
		{
			XmlElement retNextElement = null;
			AvatarConnectionRunState runState = this.RunState;

			//Check is correct element
			if (versionElement.Name == VERSION_CHECK_ELEMENT_NAME)
			{
				XmlAttribute valueAttribute = versionElement.GetAttributeNode(VALUE_ATTRIBUTE_NAME);
				XmlAttribute comparisonAttribute = versionElement.GetAttributeNode(COMPARISON_ATTRIBUTE_NAME);

				if (valueAttribute != null && comparisonAttribute != null)
				{
					string TestingValue = ApplyParameterSubstitution(valueAttribute.Value);
					string comparison = ApplyParameterSubstitution(comparisonAttribute.Value);

					int versionReq = 0;

					// A non-numeric value leaves RunState unchanged here, but it is still treated
					// as a failed check below, which sets RunState only when the failure stops the run.
					if (Int32.TryParse(TestingValue, out versionReq))
					{
						string txt = connection.ExecuteCommandWithOutput("more /settings-default/version");

						if (!String.IsNullOrEmpty(txt))
						{
							int startpostring = txt.IndexOf("0.100");

							if (startpostring > -1)
							{
								string subst = txt.Substring(startpostring + 6, 3);
								int version = 0;

								if (Int32.TryParse(subst, out version))
								{
									if (comparison.ToUpper().Equals("EQ") && version == versionReq)
									{
										retNextElement = versionElement;
									}
									else if (comparison.ToUpper().Equals("LE") && version <= versionReq)
									{
										retNextElement = versionElement;
									}
									else if (comparison.ToUpper().Equals("LT") && version < versionReq)
									{
										retNextElement = versionElement;
									}
									else if (comparison.ToUpper().Equals("GE") && version >= versionReq)
									{
										retNextElement = versionElement;
									}
									else if (comparison.ToUpper().Equals("GT") && version > versionReq)
									{
										retNextElement = versionElement;
									}
									else
									{
										this.RunState = AvatarConnectionRunState.Errors;
									}
								}
								else
								{
									this.RunState = AvatarConnectionRunState.Errors;
								}
							}
							else
							{
								this.RunState = AvatarConnectionRunState.Errors;
							}
						}
					}
				}
			}

			// The prompt shown follows the comparison's outcome, before stopOnError is applied.
			DisplayPrompt(versionElement, retNextElement != null);
			if (retNextElement == null)
			{
				//Failure
				retNextElement = HandleStopOnError(versionElement);
				connection.LogMessage("Version Check Error");

				// A failure that stopOnError="false" lets pass leaves the run's state as it was
				if (retNextElement != null)
				{
					this.RunState = runState;
				}
			}

			return retNextElement;
		}

		/// <summary>
		/// Logs a notice and blocks until the device disconnects. The result does not affect flow,
		/// so the run always continues. Here suppressmessages is matched in any letter case, unlike
		/// in ExecuteFrom.
		/// </summary>
		private XmlElement ExecuteWaitDisconnectElement(XmlElement commandElement)
		{
			XmlElement retNextElement = commandElement;
			//Check is correct element
			if (commandElement.Name == WAITDISCONNECT_ELEMENT_NAME)
			{
				XmlAttribute suppressMessagesElem = commandElement.GetAttributeNode(SUPPRESSMESSAGES_ATTRIBUTE_NAME);

				if (suppressMessagesElem != null && suppressMessagesElem.Value.ToUpper() == "TRUE")
				{
					connection.SuppressMessages = true;
				}

				connection.LogMessage("Waiting for device to be disconnected");

				// No time specified, wait until disconnected
				connection.WaitDisconnect(TimeSpan.Zero);

				connection.SuppressMessages = false;
			}
			return retNextElement;
		}

		/// <summary>
		/// Returns xmlNode itself if it is an element, otherwise the first element among its
		/// following siblings, or null when none remain.
		/// </summary>
		private XmlElement GetNextXmlElement(XmlNode xmlNode)
		{
			//Find the next XmlElement
			while (xmlNode != null)
			{
				if (xmlNode is XmlElement)
				{
					break;
				}

				//Move to the next node
				xmlNode = xmlNode.NextSibling;
			}

			return (xmlNode as XmlElement);
		}

		/// <summary>
		/// Failure handling shared by the handlers. stopOnError defaults to true, so a missing
		/// attribute stops the run by setting Errors and returning null. stopOnError="false"
		/// returns the element, so the run continues with RunState unchanged. Text other than true
		/// or false makes Convert.ToBoolean throw.
		/// </summary>
		private XmlElement HandleStopOnError(XmlElement commandElement)
		{
			XmlElement retNextElement = commandElement;
			bool stop = true;
			XmlAttribute stopOnError = commandElement.GetAttributeNode(STOP_ON_ERROR_ATTRIBUTE_NAME);

			if (stopOnError != null)
			{
				stop = System.Convert.ToBoolean(stopOnError.Value);
			}

			if (stop)
			{
				RunState = AvatarConnectionRunState.Errors;
				retNextElement = null;
			}

			return retNextElement;
		}

		/// <summary>
		/// Rebuilds Parameters from direct parameter children of the root that have a name; nested
		/// and nameless ones are skipped. Attributes left unset keep the constructor defaults, and
		/// Value stays null when there is no default.
		/// </summary>
		private void LoadParameters()
		{
			Parameters.Clear();

			//Get nodes
			for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; i++)
			{
				XmlElement element = xmlDoc.DocumentElement.ChildNodes[i] as XmlElement;
				if (element != null && element.Name == PARAMETER_ELEMENT_NAME)
				{
					//Check has names
					XmlAttribute nameAttr = element.GetAttributeNode(NAME_ATTRIBUTE_NAME);
					if (nameAttr != null)
					{
						//Load parameter details
						String strparamName = nameAttr.Value;
						AvatarConnectionParameter param = null;
						AvatarConnectionParameterDataType dataType = AvatarConnectionParameterDataType.String;

						//Datatype tag.
						nameAttr = element.GetAttributeNode(DATATYPE_ATTRIBUTE_NAME);

						if (nameAttr != null)
						{
							// Enum.Parse is case-sensitive here and throws for a name that
							// AvatarConnectionParameterDataType does not declare.
							dataType = (AvatarConnectionParameterDataType)Enum.Parse(typeof(AvatarConnectionParameterDataType), nameAttr.Value);
						}

						// Create parameter
						param = new AvatarConnectionParameter(strparamName);
						param.DataType = dataType;


						//Default Value from tag.
						nameAttr = element.GetAttributeNode(DEFAULT_ATTRIBUTE_NAME);

						if (nameAttr != null)
						{
							param.Value = nameAttr.Value;
						}

						//Prompt
						nameAttr = element.GetAttributeNode(PROMPT_ATTRIBUTE_NAME);

						if (nameAttr != null)
						{
							param.Prompt = nameAttr.Value;
						}

						//Visible from tag.
						nameAttr = element.GetAttributeNode(VISIBLE_ATTRIBUTE_NAME);

						if (nameAttr != null)
						{
							param.Visible = System.Convert.ToBoolean(nameAttr.Value);
						}

						//ReadOnly from tag.
						nameAttr = element.GetAttributeNode(READ_ONLY_ATTRIBUTE_NAME);

						if (nameAttr != null)
						{
							param.ReadOnly = System.Convert.ToBoolean(nameAttr.Value);
						}

						//Store for later use
						Parameters.Add(param);
					}
				}
			}
		}

		/// <summary>
		/// Uses InnerXml, so markup inside the description element is kept as text, with parameter
		/// tokens expanded to their defaults.
		/// </summary>
		private void LoadDescription()
		{
			XmlElement descriptionElement = xmlDoc.DocumentElement.SelectSingleNode("description") as XmlElement;

			if (descriptionElement != null)
			{
				Description = ApplyParameterSubstitution(descriptionElement.InnerXml);
			}
		}

		/// <summary>
		/// Title comes from the title attribute of the first title child of the root; the element's
		/// text is not used. GetAttribute gives an empty string when the attribute is missing,
		/// while Title stays null when the element is missing.
		/// </summary>
		private void LoadTitle()
		{
			XmlElement titleElement = xmlDoc.DocumentElement.SelectSingleNode("title") as XmlElement;

			if (titleElement != null)
			{
				Title = titleElement.GetAttribute("title");
			}
		}

		/// <summary>
		/// Blocks for the given time while still pumping window messages. A Windows Forms timer
		/// raises Tick through that message loop, and the handler disables the timer, which ends
		/// the DoEvents loop. Zero or negative values return at once.
		/// </summary>
		public void Wait(int milliseconds)
		{
			Timer timer1 = new Timer();
			if (milliseconds == 0 || milliseconds < 0)
				return;

			timer1.Interval = milliseconds;
			timer1.Enabled = true;
			timer1.Start();

			timer1.Tick += (s, e) =>
			{
				timer1.Enabled = false;
				timer1.Stop();
			};

			while (timer1.Enabled)
			{
				Application.DoEvents();
			}
		}
	}
}
