/*
 * Reads connection settings from an XML file two directories above the bin folder, copies the text
 * of six known elements into string properties, then tries to delete the file. Read drives a small
 * state machine: a start element sets the current element, a text node is stored in the matching
 * field, and an end element resets the state to Invalid. Call Read before reading the properties,
 * which otherwise stay empty strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    public class ConnectionReader
    {
        /// <summary>
        /// Invalid stands for any text outside a recognized element, and that text is discarded.
        /// </summary>
        enum Element
        {
            ApplianceVersion,
            ApplianceID,
            ServerIP,
            Port,
            Protocol,
            Proxy,
            Invalid
        }

        XmlTextReader _reader = null;
        Element _currentElement = Element.Invalid;
        string _applianceVersion = "";
        string _applianceID = "";
        string _serverIP = "";
        string _port = "";
        string _protocol = "";
        string _proxy = "";

        public ConnectionReader()
        {
        }

        /// <summary>
        /// Returns false only when the file does not exist; otherwise it returns true after
        /// parsing, even if no known element was found.
        /// </summary>
        public bool Read()
        {
            if (!File.Exists(this.GetLocation()))
                return false;

            _reader = new XmlTextReader(this.GetLocation());
            // A null resolver stops the reader from resolving external resources such as DTDs or
            // entities.
            _reader.XmlResolver = null;
            while (_reader.Read())
            {
                switch (_reader.NodeType)
                {
                    case XmlNodeType.Element:
                        SetStartElement(_reader.Name.ToString());
                        break;

                    case XmlNodeType.Text:
                        SetValue(_reader.Value);
                        break;

                    case XmlNodeType.EndElement:
                        SetEndElement(_reader.Name.ToString());
                        break;

                }
            }
            _reader.Close();
            // A failed delete is swallowed, so the file may stay in place and be read again on a
            // later call.
            try
            {
                File.Delete(GetLocation());
            }
            catch (Exception e)
            {
            }
            
            return true;
        }

        public string ApplianceVersion
        {
            get { return _applianceVersion; }
        }

        public string ApplianceID
        {
            get { return _applianceID; }
        }

        public string ServerIP
        {
            get { return _serverIP; }
        }

        public string Port
        {
            get { return _port; }
        }

        public string Protocol
        {
            get { return _protocol; }
        }
        public string Proxy
        {
            get { return _proxy; }
        }

        /// <summary>
        /// Names are matched case-sensitively, so "port" does not match "Port". Any other name,
        /// including the root element, sets Invalid.
        /// </summary>
        private void SetStartElement(string element)
        {
            if (string.Compare(element, "ApplianceVersion") == 0)
            {
                _currentElement = Element.ApplianceVersion;
                return;
            }
            else if (string.Compare(element, "ApplianceID") == 0)
            {
                _currentElement = Element.ApplianceID;
                return;
            }
            else if (string.Compare(element, "ServerIP") == 0)
            {
                _currentElement = Element.ServerIP;
                return;
            }
            else if (string.Compare(element, "Port") == 0)
            {
                _currentElement = Element.Port;
                return;
            }
            else if (string.Compare(element, "Protocol") == 0)
            {
                _currentElement = Element.Protocol;
                return;
            } else if (string.Compare(element, "Proxy") == 0)
            {
                _currentElement = Element.Proxy;
                return;
            }
            _currentElement = Element.Invalid;
        }

        /// <summary>
        /// If an element appears twice, the later text overwrites the earlier one. CDATA content
        /// arrives as a different node type and is never stored.
        /// </summary>
        private void SetValue(string value)
        {
            switch (_currentElement)
            {
                case Element.ApplianceVersion:
                    _applianceVersion = value;
                    break;

                case Element.ApplianceID:
                    _applianceID = value;
                    break;

                case Element.ServerIP:
                    _serverIP = value;
                    break;

                case Element.Port:
                    _port = value;
                    break;

                case Element.Protocol:
                    _protocol = value;
                    break;

                case Element.Proxy:
                    _proxy = value;
                    break;
            }
        }

        /// <summary>
        /// The closing name is not checked, because any end tag resets the state.
        /// </summary>
        private void SetEndElement(string element)
        {
            _currentElement = Element.Invalid;
        }

        /// <summary>
        /// Goes up two parents from the bin folder: for C:\app\agent\bin the result is
        /// C:\app\ConnectionString.xml.
        /// </summary>
        private string GetLocation()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Utility.GetBinFolder());
            DirectoryInfo upperDirInfo = dirInfo.Parent;
            DirectoryInfo applianceDirInfo = upperDirInfo.Parent;
            return Path.Combine(applianceDirInfo.FullName, "ConnectionString.xml");
        }
    }
}
