/*
 * Signs in to an MSN Messenger server and sends one text message to each listed recipient, as a
 * build-tool custom action. OnExecute reads the action and option properties, configures a
 * Messenger client and connects. It then polls shared flag fields in 100 ms slices until event
 * handlers set them or a timeout runs out. AbortAction sets isAborted, which every wait loop
 * checks. Failures become FBMessengerException, so the outer catch can log them and return false,
 * and the client is disconnected in a finally block.
 */
using System;
using Interop.FB40CustomActionInterfaces;
using WelvaRo.DotMSN;
using Core = WelvaRo.DotMSN.Core;
using System.Threading;


namespace FBMSNMessenger
{
    /// <summary>
    /// Marks failures whose message is already worded for the build log; the outer catch in
    /// OnExecute logs these as they stand, without the generic unexpected-error heading.
    /// </summary>
    public class FBMessengerException : Exception
    {
        public FBMessengerException(string Message,Exception innerException) : base(Message,innerException)
        {
        }

        public FBMessengerException(string Message) : base(Message)
        {
        }
    }
	/// <summary>
	/// Per-run state lives in fields rather than locals because the MSN event handlers at the
	/// bottom must report progress back to the polling loops in OnExecute.
	/// </summary>
	public class MessengerAction : IFBCustomAction
	{
        /// <summary>
        /// Every wait loop sleeps this long between checks, so a timeout of T ms allows about T /
        /// 100 checks; for a 30 s timeout the loop runs 300 times.
        /// </summary>
        private const int Timeslice = 100; //100 ms timeslices
        private bool isSynchronized;
        private bool isSignedIn;
        private bool isAborted;
        private bool contactJoined;
        private bool conversationCreated;

        /// <summary>
        /// Written by the error handlers and read by the connect loop; non-null means the connect
        /// phase stops waiting and fails with this text.
        /// </summary>
        private string LastMSNError;

		
		/// <summary>
		/// Runs the whole action in order: credentials, server and proxy settings, handler
		/// registration, connect and sign-in, contact-list sync, going Online, then one
		/// conversation per recipient. Returns true only if every step completes and no required
		/// recipient was missed.
		/// </summary>
		public bool OnExecute(IFBCustomActionExecuteContext Context)
		{
            IFBPropertyStore ActionProps = Context.Properties;
            IFBPropertyStore OptionProps = Context.GetOptionsObject("Internet", "MSN Messenger Options").Properties;

            //Grab & convert some properties from the FB Context
            int ContactTimeout = OptionProps.get_PropertyAsInteger("ContactTimeout") * 1000;  //in ms
            // Both options are stored in seconds and converted to milliseconds here; a value of 0
            // makes each wait loop skip its body, so the checks after it run at once.
            int ServerTimeout = OptionProps.get_PropertyAsInteger("ServerTimeout") * 1000;   //in ms

            Messenger messenger = new Messenger();

            try
            {
                //Expand & Set MSN Connection Credentials
                try
                {
                    messenger.Credentials.Account = Context.ExpandExpression(ActionProps.get_PropertyAsString("Username"), true);
                }
                catch (Exception e)
                {
                    throw new FBMessengerException("An error occured trying to expand the account name : ", e);
                }
                // An account expression that expands to an empty string counts the same as a
                // missing one and stops the action before any connection is tried.
                if ((messenger.Credentials.Account == null) || (messenger.Credentials.Account.Equals("")))
                {
                    throw new FBMessengerException("Error : You need to specify an account name to connect with.");
                }
                try
                {
                    // The Token property holds the password encrypted; it is decrypted first and
                    // then expanded. This path logs and returns false instead of throwing, and the
                    // finally block still disconnects.
                    messenger.Credentials.Password = Context.ExpandExpression(Context.DecryptString(ActionProps.get_PropertyAsString("Token")), true);
                }
                catch (Exception e)
                {
                    Context.SendLogMessage("An error occured trying to expand the password : ");
                    Context.SendLogMessage(e.Message);
                    return false;
                }
                
                messenger.Credentials.ClientCode = "Finalbuilder";
                messenger.Credentials.ClientID = "Finalbuilder";
                
                //Expand & Set MSN Connectivity Settings
                try
                {
                    messenger.ConnectivitySettings.Host = OptionProps.get_PropertyAsString("MSNServer");
                }
                catch (Exception e)
                {
                    throw new FBMessengerException("An error occured trying to expand the server address : ", e);
                }
                messenger.ConnectivitySettings.Port = OptionProps.get_PropertyAsInteger("MSNPort");

                // Only a blank host triggers the defaults, and then the MSNPort value is
                // overwritten with 1863 as well; a host that is set keeps whatever MSNPort holds.
                if ((messenger.ConnectivitySettings.Host == null) || messenger.ConnectivitySettings.Host.Equals(""))
                {
                    messenger.ConnectivitySettings.Host = "messenger.hotmail.com";
                    messenger.ConnectivitySettings.Port = 1863;
                }

                //SOCKS4/5 Proxy Options
                if ( OptionProps.get_PropertyAsBoolean("UseProxySocks4") || OptionProps.get_PropertyAsBoolean("UseProxySocks5"))
                {
                    ConnectivitySettings settings = messenger.ConnectivitySettings;
                    // When both proxy options are ticked, SOCKS4 wins because it is tested first.
                    if (OptionProps.get_PropertyAsBoolean("UseProxySocks4"))
                    {
                        settings.ProxyType = ProxyType.Socks4;
                    }
                    else
                    {
                        settings.ProxyType = ProxyType.Socks5;
                    }
                    settings.ProxyHost = OptionProps.get_PropertyAsString("ProxyHost");
                    settings.ProxyPassword = Context.DecryptString(OptionProps.get_PropertyAsString("ProxyToken"));
                    settings.ProxyUsername = OptionProps.get_PropertyAsString("ProxyUsername");
                }
                
                LastMSNError = null;
                
                //Register MSN Events for handling, need to do these before opening connections
                messenger.Nameserver.ServerErrorReceived +=new Core.ErrorReceivedEventHandler(this.OnServerError);
                ((Core.SocketMessageProcessor)messenger.NameserverProcessor).ConnectingException +=new Core.ProcessorExceptionEventHandler(this.OnConnectingException);
                // These subscriptions exist before Connect because errors and sign-in can be
                // raised while connecting; each handler only sets a field that the loops below
                // poll.
                messenger.Nameserver.ExceptionOccurred +=new Core.HandlerExceptionEventHandler(this.OnExceptionOccurred);
                messenger.Nameserver.AuthenticationError += new Core.HandlerExceptionEventHandler(this.OnAuthenticationError);
                messenger.Nameserver.SignedIn +=new EventHandler(this.OnSignedIn);
                messenger.ConversationCreated +=new ConversationCreatedEventHandler(this.OnConversationCreated);

                LastMSNError = null;
                // Clearing these before connecting keeps values from an earlier run from ending
                // the wait loops early.
                isSynchronized = false;
                isSignedIn = false;

                //Try to connect here
                try
                {
                    Context.SendLogMessage("Connecting to MSN Server " + messenger.ConnectivitySettings.Host + "...");
                    // Subscribed before Connect so a synchronization that finishes early is not
                    // missed.
                    messenger.Nameserver.SynchronizationCompleted += new EventHandler(this.OnSynchronizationCompleted);
                    
                    messenger.Connect();
                    
                    //Give the server a chance to connect & authenticate/logon
                    for (int i = 0; (i * Timeslice) < ServerTimeout; ++i )
                    {
                        // Stops waiting as soon as a handler has reported an error, the user has
                        // aborted, or the client is both connected and signed in; otherwise it
                        // falls through after ServerTimeout.
                        if ((LastMSNError != null) || (isAborted) || ((messenger.Connected) && (isSignedIn)))  break;
                        Thread.Sleep(Timeslice);
                    }

                    //Check for problems with the connection
                    if (isAborted) throw new FBMessengerException("Aborted.");
                    // An abort is reported before a server error, and a server error before the
                    // generic timeouts, so the log names the most specific cause.
                    if (LastMSNError != null) throw new FBMessengerException(LastMSNError);
                    if (!(messenger.Connected)) throw new FBMessengerException("Timed out trying to connect to server " + messenger.ConnectivitySettings.Host);
                    // Checks the name server's own sign-in state, not the isSignedIn field set by
                    // OnSignedIn.
                    if (!(messenger.Nameserver.IsSignedIn)) throw new FBMessengerException("Timed out trying to sign in to MSN Messenger server.");
                    
                    //Do our own synchronization because Messenger.Connect() is async, and we'll need stuff from it
                    Context.SendLogMessage("Connected.");
                    // The contact-list sync is requested here; its end is signalled by
                    // OnSynchronizationCompleted setting isSynchronized.
                    messenger.Nameserver.SynchronizeContactList();

                    //Give the server a chance to synch
                    for (int i = 0; (i * Timeslice) < ServerTimeout; ++i )
                    {
                        if ((isSynchronized) || (isAborted)) break;
                        Thread.Sleep(Timeslice);
                    }

                    //Check for problems with the synchronization
                    if (isAborted) throw new FBMessengerException("Aborted.");
                    if (!(isSynchronized)) throw new FBMessengerException("Timed out waiting for initial synchronization of contact list.");

                    //Set our status to online manually after synchronization
                    messenger.Owner.Status = PresenceStatus.Online;

                    //Give the status a chance to change
                    for (int i = 0; (i * Timeslice) < ServerTimeout; ++i )
                    {
                        if ((messenger.Owner.Status == PresenceStatus.Online) || (isAborted)) break;
                        Thread.Sleep(Timeslice);
                    }
                    
                    //Some error checking here
                    if (isAborted) throw new FBMessengerException("Aborted.");
                    // The catch below wraps this plain Exception in FBMessengerException, so it is
                    // logged like the other connect failures.
                    if (messenger.Owner.Status != PresenceStatus.Online) throw new Exception("Timed out waiting for status to update to Online.");
                }
                catch (Exception e)
                {
                    // Any failure during connecting is reported as "Aborted." when the user
                    // aborted meanwhile, so an abort never shows up as a connection error.
                    if (isAborted) throw new FBMessengerException("Aborted.");
                    throw new FBMessengerException("An error occured trying to connect:", e);
                }
                if (!messenger.Connected)
                {
                    throw new FBMessengerException("Failed to connect to MSN Messenger Service.");
                }
                
                //Send Message to each contact in the recipient list here
                String[] recipients;
                try
                {
                    String rec_string = Context.ExpandExpression(ActionProps.get_PropertyAsString("Recipients"),true);
                    // Splitting on CR and LF separately yields empty entries for Windows line
                    // endings, e.g. "a\r\nb" gives "a", "", "b"; the empty ones are skipped below.
                    recipients = rec_string.Split(new char[] {'\r','\n'});
                }
                catch (Exception e)
                {
                    throw new FBMessengerException("Could not expand recipients list",e);
                }
                String message;
                try
                {  
                    message = Context.ExpandExpression(ActionProps.get_PropertyAsString("Message"),true);
                }
                catch (Exception e)
                {
                    throw new FBMessengerException("Could not expand message contents", e);
                }
                //Try to send a message to each contact now
                try
                {
                    bool FailIfCantContact = ActionProps.get_PropertyAsBoolean("FailIfCantContact");
                    // Once a missed recipient sets this to true, later recipients do not clear it,
                    // so every recipient still gets a try and the action fails at the end.
                    bool failureoccured = false;

                    foreach(String recip in recipients)
                    {
                        if(!recip.Equals(""))
                        {   
                            // Both flags are cleared per recipient so events from the previous
                            // recipient cannot satisfy this one's waits.
                            conversationCreated = false;
                            contactJoined = false;
                            
                            Context.SendLogMessage("Attempting to contact user " + recip + "...");
                            // The conversation is only usable after the server answers;
                            // OnConversationCreated signals that through conversationCreated.
                            Conversation msngr_conv = messenger.CreateConversation();
                            
                            //We will send a conversation-init query to the server. 
                            //We'll then give the server a specified timeout to respond with "yeah we made it"
                            for (int i = 0; (i * Timeslice) < ServerTimeout; ++i )
                            {
                                if ((conversationCreated) || isAborted) break;
                                Thread.Sleep(Timeslice);
                            }

                            //We'll do the error checking for this conv-init now
                            if (isAborted) throw new FBMessengerException("Aborted.");
                            if (!conversationCreated) throw new FBMessengerException("Timed out waiting for the server to open a new conversation.");
                            // The join handler is attached to this conversation's own switchboard
                            // while its contact is awaited, so only joins in the current
                            // conversation set contactJoined.
                            msngr_conv.Switchboard.ContactJoined += new ContactChangedEventHandler(this.OnContactJoined);

                            //Now we have our switchboard, we can invite the user
                            if (isAborted) throw new FBMessengerException("Aborted.");
                            // Invite only sends the request; whether the contact joined is learned
                            // from OnContactJoined within ContactTimeout.
                            msngr_conv.Invite(recip);

                            //Give the server a chance to respond
                            for (int i = 0; (i * Timeslice) < ContactTimeout; ++i )
                            {
                                if ((contactJoined) || (isAborted)) break;
                                Thread.Sleep(Timeslice);
                            }
                            // Removing a newly built delegate works because C# delegates with the
                            // same target and method compare equal, so this handler is detached
                            // before the next recipient.
                            msngr_conv.Switchboard.ContactJoined -= new ContactChangedEventHandler(this.OnContactJoined);

                            if(isAborted) throw new FBMessengerException("Aborted.");
                            if(!contactJoined)    //Then the contact did not respond to the invitation
                            {
                                Context.SendLogMessage("Timed out : " + recip + " is non-contactable.");
                                //Test to see if we care about this and should fail the build
                                failureoccured = FailIfCantContact;
                            }
                            else
                            {   //We contacted the user. Simply fire-and-forget the message
                                Context.SendLogMessage("Sending message to " + recip + "...");
                                TextMessage mesg = new TextMessage(message);
                                // The message is sent without waiting for any delivery
                                // confirmation.
                                msngr_conv.Switchboard.SendTextMessage(mesg);
                            }
                        }
                    }
                    //Failure and report if we should and we did fail to contact some contact
                    if (failureoccured)
                    {
                        // Returning from inside the try still runs the finally block, so the
                        // client is disconnected before failure is reported.
                        Context.SendLogMessage("Action Failed : One or more contacts could not be contacted.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // As in the connect phase, an abort during the recipient loop is reported as
                    // "Aborted." rather than as a contact error.
                    if (isAborted) throw new FBMessengerException("Aborted.");
                    throw new FBMessengerException("An error occured trying to connect to a user.", e);
                }
                
            }
            catch (Exception e)
            {
                // Both branches log the message and one level of inner message; only exception
                // types other than FBMessengerException get the extra heading line.
                if (!( e is FBMessengerException ))
                {
                    Context.SendLogMessage("An unexpected error occured:");
                    Context.SendLogMessage(e.Message);
                    if (e.InnerException != null)
                    {
                        Context.SendLogMessage(e.InnerException.Message);
                    }
                }
                else //Nicely formatted exception error messages
                {
                    Context.SendLogMessage(e.Message);
                    if (e.InnerException != null)
                    {
                        Context.SendLogMessage(e.InnerException.Message);
                    }
                }
                return false;
            }
            finally
            {
                // Whatever the outcome, the session ends and every connection is closed.
                messenger.Disconnect();
            }
            Context.SendLogMessage("Done.");
            return true;
		}

		
		/// <summary>
		/// Returning true lets the host call AbortAction while OnExecute is still running.
		/// </summary>
		public bool SupportsAbort()
		{
			// Return true if you action supports aborting.
			return true;
		}

		
		/// <summary>
		/// Checks only that a server name is configured, although OnExecute would fall back to a
		/// default host when it is blank.
		/// </summary>
		public bool OnValidate(IFBCustomActionValidateContext Context)
		{
            IFBPropertyStore OptionProps = Context.GetOptionsObject("Internet", "MSN Messenger Options").Properties;
            
            string ServerName = OptionProps.get_PropertyAsString("MSNServer");
            if ((ServerName == null) || (ServerName.Equals("")))
            {
                Context.SendValidationErrorMessage("MSN Server", "You need to specify a server name for the MSN connection. To rectify, go to Tools->Options and click on Internet->MSN Messenger Options");
                return false;
            }

            return true;
		}

		public void AbortAction(IFBCustomActionExecuteContext Context)
		{
            // Only sets the flag; during a wait OnExecute sees it within about one 100 ms slice
            // and throws "Aborted.".
            isAborted = true;
		}

        void OnSynchronizationCompleted(object sender, EventArgs e)
        {
            isSynchronized = true;
        }
        /// <summary>
        /// Each error handler overwrites LastMSNError, so when several errors arrive only the last
        /// one is reported.
        /// </summary>
        void OnServerError(object Sender, MSNErrorEventArgs e)
        {
            LastMSNError = "An MSN server error occured : " + e.MSNError;
        }
        void OnConnectingException(object sender, ExceptionEventArgs e)
        {
            LastMSNError = "A connecting error occured : " + e.Exception.Message;
            // Appends the inner exception's message on a new line when there is one.
            if (e.Exception.InnerException != null) LastMSNError = LastMSNError + "\r\n" + e.Exception.InnerException.Message;
        }
        void OnExceptionOccurred(object sender, ExceptionEventArgs e)
        {
            LastMSNError = "An MSN Exception occured : " + e.Exception.Message;
        }
        void OnAuthenticationError(object sender, ExceptionEventArgs e)
        {
            LastMSNError = "An authentication error occured : " + e.Exception.Message;
        }
        void OnSignedIn(object sender, EventArgs e)
        {
            isSignedIn = true;
        }
        /// <summary>
        /// The flag does not say which conversation was created, so OnExecute clears it just before
        /// each CreateConversation and waits for it here.
        /// </summary>
        void OnConversationCreated(object sender, ConversationCreatedEventArgs e)
        {
            conversationCreated = true;
        }
        void OnContactJoined(object sender, ContactEventArgs e)
        {
            contactJoined = true;
        }
	}
}
