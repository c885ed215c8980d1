/*
 * Answers the SSH library's authentication prompts without a user: every yes/no, password and
 * passphrase prompt is answered yes, the password is whatever the caller put in Password (empty by
 * default), no passphrase is supplied, and keyboard-interactive prompts get no answers.
 */
using System;
using Tamir.SharpSsh.jsch;

namespace RemoteControl
{
	class NCUserInfo: Tamir.SharpSsh.jsch.UserInfo, Tamir.SharpSsh.jsch.UIKeyboardInteractive
	{
        
        public bool promptYesNo(string str)
        {
             return true;
            
        }

        public bool promptPassword(String str)
        {
            return true;
        }

        public bool promptPassphrase(string str)
        {
            return true;
        }


        public void showMessage(string str)
        {
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        private string password = "";

		public string getPassword()
		{
			return password;
		}

		public string getPassphrase()
		{
			return null;
		}

		public string[] promptKeyboardInteractive(string arg0, string arg1, string arg2, string[] arg3, bool[] arg4)
		{
			return null;
		}
	}
}
