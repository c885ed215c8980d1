/*
 * Checks whether a set of SNMP credentials works against the scanner's stored address (m_ipaddr)
 * by sending a single Get for the OID held in strSysDescOid. A tryVersion of 3 builds a SolarWinds
 * SNMPRequest from the v3 settings and sends it through an SNMPManager. Any other value builds an
 * Snmp_pp CTarget and Pdu from the community, port, retry and timeout settings. Both paths pass
 * the returned value to a validator that throws on NoSuchObject or NoSuchInstance. Every exception
 * is caught, logged and turned into a false result, and on success the out parameter is the same
 * properties object that was passed in.
 */
using System;
using System.Net;
using Org.Snmp.Snmp_pp;
using SolarWinds.Net.SNMP;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.exception;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// This function uses simple get query to check if the specified snmp credentials are working.
        /// </summary>
        public bool checkSnmpSuccessfulConfiguration(
                            int tryVersion,
                            SnmpProperties trySnmpProperties,
                            out SnmpProperties successfulSnmp)
        {
            // retVal and successfulSnmp start in the failure state, so every path that does not
            // reach a success assignment returns false with a null successfulSnmp.
            bool retVal = false;
            successfulSnmp = null;
            string strSysDescOid = "1.3.6.1.2.1.1.2.0";	// Standard SNMP Sysdesc OID

            // Only exactly 3 takes the v3 path. Any other tryVersion, including 0, goes to the
            // else branch, which picks v1 or v2 from trySnmpProperties.SNMPVersion rather than
            // from tryVersion.
            if (tryVersion == 3)
            {
                SNMPRequest request = new SNMPRequest();
                request.IPAddress   = this.m_ipaddr.ToString();
                // The stored timeout is read as milliseconds, so a value of 3000 gives a three
                // second timeout.
                request.Timeout     = TimeSpan.FromMilliseconds(trySnmpProperties.v3.snmpV3Timeout);
                request.Retries     = (int)trySnmpProperties.v3.snmpV3Retry;
                request.SNMPVersion = 3;

                // Username and context name are only assigned when non-empty; otherwise the
                // session keeps whatever the SNMPRequest constructor set.
                if (!string.IsNullOrEmpty(trySnmpProperties.v3.snmpV3UserName))
                {
                    request.SessionHandle.Username = trySnmpProperties.v3.snmpV3UserName;
                }
                if (!string.IsNullOrEmpty(trySnmpProperties.v3.snmpContextName))
                {
                    request.SessionHandle.ContextName = trySnmpProperties.v3.snmpContextName;
                }

                request.TargetPort      = (int)trySnmpProperties.v3.snmpV3Port;

                // authPrivToUse derives the security level from the v3 settings, and the branch
                // below uses it to decide which authentication and privacy fields are filled in.
                request.SessionHandle.SecurityFlag = authPrivToUse(trySnmpProperties.v3);

                if(logger.IsDebugEnabled) 
                { 
                    logger.DebugFormat("From DMS direct snmpV3UserName       [{0}] snmpContextName           [{1}]",
                                                trySnmpProperties.v3.snmpV3UserName,
                                                trySnmpProperties.v3.snmpContextName);
                    logger.DebugFormat("                snmpV3AuthType       [{0}] ",
                                                trySnmpProperties.v3.snmpV3AuthType);
                    logger.DebugFormat("                snmpV3EncryptionType [{0}] ",
                                                trySnmpProperties.v3.snmpV3EncryptionType);
                    logger.DebugFormat("                snmpV3Port           [{0}] snmpV3Retry               [{1}] snmpV3Timeout[{2}]",
                                                trySnmpProperties.v3.snmpV3Port,
                                                trySnmpProperties.v3.snmpV3Retry,
                                                trySnmpProperties.v3.snmpV3Timeout);
                    logger.DebugFormat("Derived         SecurityFlag         [{0}] ",
                                                request.SessionHandle.SecurityFlag);
                }
                
                // Security Flag is set in authPrivToUse( snmpV3 )
                if (request.SessionHandle.SecurityFlag == SNMPv3SecurityOption.noAuthNoPriv)
                {
                    if(logger.IsDebugEnabled) { logger.DebugFormat("noAuthNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag); }

                    // With no authentication and no privacy both types are forced to none, so no
                    // password is assigned to the session.
                    request.SessionHandle.AuthType = SNMPAuth.none;
                    request.SessionHandle.PrivacyType = SNMPPriv.none;
                }
                else if (request.SessionHandle.SecurityFlag == SNMPv3SecurityOption.authNoPriv )
                {
                    if(logger.IsDebugEnabled) { logger.DebugFormat("authNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag); }

                    // Authentication is on but privacy is off: the auth type string is mapped
                    // through checkAuthType, and privacy is set to none explicitly.
                    request.SessionHandle.AuthType          = checkAuthType(trySnmpProperties.v3.snmpV3AuthType);
                    request.SessionHandle.AuthPassword      = trySnmpProperties.v3.snmpV3AuthPassword;
                    request.SessionHandle.PrivacyType       = SNMPPriv.none;
                }
                else if (request.SessionHandle.SecurityFlag == SNMPv3SecurityOption.authPriv )
                {
                    logger.DebugFormat("authPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);

                    // Full authPriv fills both halves, mapping the encryption type string through
                    // checkEncruptType and taking both passwords from the v3 settings.
                    request.SessionHandle.AuthType          = checkAuthType(trySnmpProperties.v3.snmpV3AuthType);
                    request.SessionHandle.AuthPassword      = trySnmpProperties.v3.snmpV3AuthPassword;
                    request.SessionHandle.PrivacyType       = checkEncruptType(trySnmpProperties.v3.snmpV3EncryptionType);
                    request.SessionHandle.PrivacyPassword   = trySnmpProperties.v3.snmpV3EncryptionPassword;
                }
                else
                {
                    // An unrecognised flag only logs; auth and privacy keep their defaults and the
                    // query is still sent.
                    if(logger.IsDebugEnabled) { logger.DebugFormat("Unknown Security Flag. [{0}] ", request.SessionHandle.SecurityFlag); }
                }

                if(logger.IsDebugEnabled) 
                { 
                    logger.DebugFormat("Credentials     snmpV3UserName       [{0}] snmpContextName           [{1}]",
                            request.SessionHandle.Username,
                            request.SessionHandle.ContextName );
                    logger.DebugFormat("                snmpV3AuthType       [{0}] ",
                            request.SessionHandle.AuthType);
                    logger.DebugFormat("                snmpV3EncryptionType [{0}] ",
                            request.SessionHandle.PrivacyType);
                    logger.DebugFormat("                snmpV3Port           [{0}] snmpV3Retry               [{1}] snmpV3Timeout[{2}]",
                            request.TargetPort,
                            request.Retries,
                            request.Timeout );
                }
               
                try
                {
                    // Only password lengths are logged, never their contents. In the noAuthNoPriv
                    // case neither password is assigned, so Length may throw; the surrounding
                    // catch only logs it, and the check carries on.
                    if (request.SessionHandle.AuthPassword.Length > 0)
                    {   if(logger.IsDebugEnabled) { logger.DebugFormat("                    A [{0}]", 
                                                                         request.SessionHandle.AuthPassword.Length ); }
                    }
                    if (request.SessionHandle.PrivacyPassword.Length > 0)
                    {   if(logger.IsDebugEnabled) { logger.DebugFormat("                    E [{0}]", 
                                                                         request.SessionHandle.PrivacyPassword.Length ); }
                    }

                }
                catch (Exception e)
                {   if(logger.IsDebugEnabled) { logger.DebugFormat("Exception: checkSnmpSuccessfulConfiguration [{0}]  ", e) ; }
                }

                if(logger.IsDebugEnabled) 
                { 
                    logger.DebugFormat("Derived         SecurityFlag         [{0}] ",
                                                request.SessionHandle.SecurityFlag);
                }

                request.MaxReps     = 5;
                // A plain Get of the one OID; MaxReps affects only bulk queries.
                request.QueryType   = SNMPQueryType.Get;    

                SNMPValueType valTypeGet = SNMPValueType.Null;
                // The using block disposes the manager once the query and its checks are done,
                // including when they throw.
                using (SolarWinds.Net.SNMP.SNMPManager SNMPMgr = new SolarWinds.Net.SNMP.SNMPManager())				
                {
                    request.OIDs.Add(strSysDescOid);
                    try
                    {
                        if (SNMPMgr != null)
                        {
                            SNMPResponse requestGetTest;
                            requestGetTest = SNMPMgr.Query(request);

                            if (logger.IsDebugEnabled) { logger.DebugFormat("strSysDescOid [{0}]  Query(requestGetTest) ", strSysDescOid);
                                                         logger.DebugFormat("timestamp [{0}] error [{1}] count [{2}] errorNumber [{3}] errorDesc [{4}]", 
                                                                                requestGetTest.TimeStamp,
                                                                                requestGetTest.SNMPErrorStatus,
                                                                                requestGetTest.OIDs.Count,
                                                                                requestGetTest.ErrorNumber,
                                                                                requestGetTest.ErrorDescription
                                                                                ); }

                            // oidValidator throws on NoSuchObject or NoSuchInstance, which jumps
                            // to the catch below and returns false. valTypeGet ends up holding the
                            // type of the last OID returned.
                            if (requestGetTest.OIDs.Count > 0)
                            {
                                foreach (COID oid in requestGetTest.OIDs)
                                {
                                    if( logger.IsDebugEnabled) { logger.DebugFormat("Successful snmp-Get of Value [{0}] type [{1}]", oid.Value, oid.ValueType); }
                                    oidValidator(oid);
                                    valTypeGet = oid.ValueType;
                                }
                            }

                            if (logger.IsDebugEnabled) { logger.DebugFormat("SNMP V3 snmp-Get         using the following ip            [{0}] SecurityFlag      [{1}]   username[{2}]",
                                    request.IPAddress,
                                    request.SessionHandle.SecurityFlag,
                                    request.SessionHandle.Username );
                                logger.DebugFormat("                                             target port   [{0}] source port [{1}]   retry [{2}] timeout [{3}]",
                                    request.TargetPort,
                                    request.SourcePort,
                                    request.Retries, 
                                    request.Timeout );
                                logger.DebugFormat("                                             SessionState  [{0}] requestID   [{1}]   ",
                                    request.SessionHandle.SessionState, 
                                    request.RequestID );
                                logger.DebugFormat("Returned                errorNumber [{0}] errorDesc [{1}] count [{2}] ",
                                    requestGetTest.ErrorNumber, 
                                    requestGetTest.ErrorDescription, 
                                    requestGetTest.OIDs.Count);
                                logger.DebugFormat("                        timestamp   [{0}] ",
                                    requestGetTest.TimeStamp );
                            }
                            
                            // Success needs all three: no error number, exactly one OID back, and
                            // a value of type ObjectID. For example, error 0 with one OID of type
                            // OctetString is still reported as a failed profile.
                            if (requestGetTest.ErrorNumber == 0 && 
                                requestGetTest.OIDs.Count == 1 &&
                                valTypeGet == SNMPValueType.ObjectID)
                            {
                                if (logger.IsDebugEnabled) { logger.DebugFormat("checkSnmpSuccessfulConfiguration: Found Successful SNMP Profile. "); }
                                retVal = true;
                                successfulSnmp = trySnmpProperties;
                            }
                            else
                            {
                                if (logger.IsDebugEnabled) { logger.DebugFormat("checkSnmpSuccessfulConfiguration: Not a successful Profile."); }
                                retVal = false;
                                successfulSnmp = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in the query or validation returns false at once, and
                        // successfulSnmp stays null from its initial assignment.
                        logger.ErrorFormat("Exception  [{0}]", e);
                        return false;
                    }
                 }
            }
            else
            {
                try
                {
                    // Version defaults to Ver1. Only the exact strings "1" and "2" are recognised,
                    // so a value such as "2c" stays Ver1.
                    SnmpVersion snmpVersion  = SnmpVersion.Ver1;
                    Snmp mySnmp = null;
                    try
                    {
                        // The Snmp instance is created inside the inner try so the finally block
                        // disposes it even when Invoke or validation throws.
                        mySnmp                   = new Snmp(false);
                        UdpAddress addr          = new UdpAddress(this.m_ipaddr.ToString(), trySnmpProperties.SNMPPort);
                        if (trySnmpProperties.SNMPVersion == "1")
                        {
                            snmpVersion = SnmpVersion.Ver1;
                        }
                        else if (trySnmpProperties.SNMPVersion == "2")
                        {
                            snmpVersion = SnmpVersion.Ver2;
                        }

                        if (logger.IsDebugEnabled) { logger.DebugFormat("Preparing to check strSysDescOid: [{0}] ", strSysDescOid); }
                        // The community string is masked as "****" in the log; only whether it is
                        // empty is visible.
                        if (logger.IsDebugEnabled) { logger.DebugFormat("trySnmpProperties.SNMPCommunity: [{0}]", string.IsNullOrEmpty(trySnmpProperties.SNMPCommunity) ? "" : "****"); }
                        if (logger.IsDebugEnabled) { logger.DebugFormat("trySnmpProperties.SNMPRetry: [{0}]", trySnmpProperties.SNMPRetry); }
                        if (logger.IsDebugEnabled) { logger.DebugFormat("trySnmpProperties.SNMPTimeout: [{0}]", trySnmpProperties.SNMPTimeout); }
                        if (logger.IsDebugEnabled) { logger.DebugFormat("trySnmpProperties.SNMPVersion: [{0}]", trySnmpProperties.SNMPVersion); }

                        // The read community is also passed as the set community; the check itself
                        // only issues a Get.
                        CTarget myTarget = new CTarget(addr,            // the target ip and port
                                                       snmpVersion,
                                                       trySnmpProperties.SNMPCommunity,     // read community
                                                       trySnmpProperties.SNMPCommunity,     // setCommunity -- assuned to be same as Read Community
                                                       trySnmpProperties.SNMPRetry,         // retry
                                                       trySnmpProperties.SNMPTimeout);      // timeout

                        Oid strSysDescOidSnmpOid = new Oid(strSysDescOid);
                        Vb   requestVB           = new Vb(strSysDescOidSnmpOid);
                        // The Get PDU is built directly from the Oid and asks for exactly one
                        // variable.
                        Pdu  requestPdu          = new Pdu(PduType.Get, strSysDescOidSnmpOid);

                        Pdu  responsePdu         = mySnmp.Invoke( requestPdu, myTarget );

                        // Only the first variable binding is checked. If the response has none,
                        // the index throws and the outer catch returns false.
                        Vb  responseVar = responsePdu.Vbs[0];
                            
                        // This will throw an exception if it is not successful.
                        // Will handle this in the following Catch.
                        ValidateOIDValueV2(responseVar);
                    }
                    finally
                    {
                        if ( mySnmp != null )
                        {
                            mySnmp.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Transport errors, timeouts and validator exceptions all end here, returning
                    // false with successfulSnmp still null.
                    logger.ErrorFormat("checkSnmpSuccessfulConfiguration V1 or V2 Exception [{0}]", e);
                    return false;
                }
                // Reached only when nothing threw. Unlike the v3 path, success here needs only a
                // value that is not NoSuchInstance or NoSuchObject, with no check on the value's
                // type.
                successfulSnmp = trySnmpProperties;
                retVal = true;
            }

            return retVal;
        }


        // Inner Workings adapated from convertValueToString( Vb responseVar )
        private string ValidateOIDValueV2(Vb responseVar)
        {
            // Returns the value as a string, but the only caller shown ignores the result and
            // relies only on whether this method throws.
            string supported = null;
            try
            {
                // Reading Value.SmiSyntax throws if the binding has no value; that exception is
                // rewrapped as a GenericException by the second catch.
                SmiSyntax smiReturnType  = responseVar.Value.SmiSyntax;

                // NoSuchInstance / NoSuchObject results are checked on the
                // actual return object and failed manually here.
                if (smiReturnType == SmiSyntax.SMI_NOSUCHINSTANCE)
                {
                    logger.DebugFormat("Throwing a NoSuchInstance snmp error");
                    // Both no-such cases throw an SnmpException with NoSuchName, which the catch
                    // below logs and replaces with a new one carrying a combined message.
                    throw new SnmpException(SnmpError.NoSuchName, 1,
                                            "NosuchInstance");
                }

                if (smiReturnType == SmiSyntax.SMI_NOSUCHOBJECT)
                {
                    logger.DebugFormat("Throwing a NoSuchObject snmp error");
                    throw new SnmpException(SnmpError.NoSuchName, 1,
                                            "NosuchInstance");
                }

                supported = responseVar.Value.ToString();
            }
            catch (SnmpException e)
            {
                logger.ErrorFormat("ValidateOIDValueV2: snmp exception caught: {0}", e);
                // Every SnmpException raised in the try is rethrown as NoSuchName with a fixed
                // message, so the caller sees one error kind for both no-such cases.
                throw new SnmpException(SnmpError.NoSuchName, 1, "noSuchName or NosuchInstance");
            }
            catch (Exception e)
            {
                logger.ErrorFormat("ValidateOIDValueV2: exception caught:{0}", e);
                // Any other failure becomes a GenericException carrying the original message, so
                // callers still get an exception rather than a null result.
                throw new GenericException("convertValueToString : " + e.Message);
            }

            return supported;
        }

      /// <summary>
      /// Throws a GenericException when the OID came back as NoSuchObject or NoSuchInstance and
      /// returns silently for every other value type, so the v3 path relies on its own ErrorNumber
      /// and ObjectID checks to reject other responses.
      /// </summary>
      public void oidValidator(SolarWinds.Net.SNMP.COID oid)
      {
         switch (oid.ValueType)
         {
            case SNMPValueType.NoSuchObject:
               throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");

            case SNMPValueType.NoSuchInstance:
               throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");
         }
      }
    }
}
