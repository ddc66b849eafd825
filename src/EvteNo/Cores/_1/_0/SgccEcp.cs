/*
 * Calls methods of the CryptoKitLib.CryptoAgentClass type by name through reflection, with the
 * type loaded at run time from Interop.CryptoKitLib.dll. The static constructor first takes the
 * assembly, the type and an instance from CacheUtil. If those are missing, it picks an x86 or x64
 * folder under the auxiliary install path, loads the DLL from its bytes, creates the instance and
 * caches each piece that was obtained. Each wrapper method builds a Type array and an argument
 * array from its own parameters. It passes them, together with the shared getType and InstanceOB,
 * through CommonReflect_CFCA to CommonReflect, which looks up the matching overload and invokes
 * it.
 */
using System;
using EvteNo.Cores;

using System.Reflection;
using System.IO;


namespace EvteNo.Cores._1._0
{
    class SgccEcp
    {
        internal static string compname = "Example Software Ltd.";
        /// <summary>
        /// Every wrapper invokes its method on this one shared instance. If loading failed, it
        /// stays null, and if getType is also null, each wrapper call throws a
        /// NullReferenceException from the reflection lookup.
        /// </summary>
        internal static object InstanceOB = null;
        internal static Type getType = null;
        internal static Assembly ass = null;
        static SgccEcp()
        {
            string localAssPath = string.Empty;
            // Despite the name, this holds the full type name handed to GetTypeComm, not a file
            // path.
            string dllPath = "CryptoKitLib.CryptoAgentClass"; //加载类
            // These cache keys must match the ones passed to CacheUtil.Set below, or every type
            // initialization reloads the DLL.
            ass = (Assembly)Pridevio.Utils.CacheUtil.Get("sgcc_ass");
            getType = (Type)Pridevio.Utils.CacheUtil.Get("sgcc_type");
            InstanceOB = Pridevio.Utils.CacheUtil.Get("sgcc_object");

            // Because && binds tighter than ||, this reloads when the assembly is missing, or when
            // both the type and the instance are missing. A cached assembly with only one of the
            // other two missing does not reload.
            if (ass == null || getType == null && InstanceOB == null)
            {
                string ipath = Pridevio.Utils.PRIDEVIOFn.GetAuxInstallPath();
                // A null CBit, or one without "32", selects the x64 folder. For example, "32"
                // gives ...\CryptoKit.SGCC_ECP.x86\Interop.CryptoKitLib.dll.
                if (Pridevio.Entities.PridevioECfg.CBit != null&&Pridevio.Entities.PridevioECfg.CBit.Contains("32"))
                {
                    localAssPath = Path.Combine(ipath, "CryptoKit.SGCC_ECP.x86", "Interop.CryptoKitLib.dll");
                }else
                {
                    localAssPath =  Path.Combine(ipath, "CryptoKit.SGCC_ECP.x64", "Interop.CryptoKitLib.dll");
                }
                

                // Any failure here is only logged, so the type initializer itself never throws. If
                // the class name is not found, getType is null and CreateInstance throws
                // ArgumentNullException, leaving InstanceOB null while ass may already be cached.
                try
                {
                    
                    ass= GetAss(localAssPath);
                if(ass!=null)
                {
                    // Each piece is cached only when non-null, so a failed step never stores null
                    // under its key.
                    Pridevio.Utils.CacheUtil.Set("sgcc_ass", ass, 8);
                }
                    // GetTypeComm reads and loads the file again, so getType belongs to a separate
                    // Assembly object from ass.
                    getType = GetTypeComm(localAssPath, dllPath);
                    if (getType!=null)
                    {
                        Pridevio.Utils.CacheUtil.Set("sgcc_type", getType, 8);
                    }
                    InstanceOB = GetInstanceComm(getType);
                    if(InstanceOB!=null)
                    {
                        Pridevio.Utils.CacheUtil.Set("sgcc_object", InstanceOB, 8);
                    }
                }
                catch(Exception ex)
                {
                    Pridevio.Security.Globals.logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// 获取ASS
        /// </summary>
        /// <param name="inerPath"></param>
        /// <returns></returns>
        static Assembly GetAss(String inerPath)
        {
             // The whole file is read into memory and the assembly is loaded from that byte array.
             return Assembly.Load(File.ReadAllBytes(inerPath));              
        }

        /// <summary>
        /// 获取对象
        /// </summary>
        /// <param name="assType"></param>
        /// <returns></returns>
        static object GetInstanceComm(Type assType)
        {
             return Activator.CreateInstance(assType);
        }

        /// <summary>
        /// 获取Type
        /// </summary>
        /// <param name="assemblyFilePath"></param>
        /// <param name="className"></param>
        /// <returns></returns>
        static Type GetTypeComm(string assemblyFilePath,string className)
        {
            // Assembly.GetType returns null, rather than throwing, when className is not in the
            // assembly.
            return Assembly.Load(File.ReadAllBytes(assemblyFilePath)).GetType(className);
        }


        /// <summary>
        /// 加载类型反射方法
        /// 加载Object
        /// </summary>
        /// <param name="assemblyFilePath"></param>
        /// <param name="className"></param>
        /// <param name="method"></param>
        /// <param name="types"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        static object CommonReflect(string assemblyFilePath,string className,string method, Type[] types = null, object[] paras = null)
        {
            object result = null;
            try
            {
                // Unlike the instance overload, this loads the assembly again and creates a fresh
                // object on each call, so nothing carries over between calls.
                Type type = Assembly.Load(File.ReadAllBytes(assemblyFilePath)).GetType(className);
                MethodInfo methodInfo = type.GetMethod(method, types);
                object objTest = Activator.CreateInstance(type);

                result = methodInfo.Invoke(objTest, paras);
                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// 加载对象反射方法
        /// </summary>
        /// <param name="method"></param>
        /// <param name="assType"></param>
        /// <param name="InstanceOB"></param>
        /// <param name="types"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        static object CommonReflect(string method, Type assType,object InstanceOB,Type[] types = null, object[] paras = null)
        {
            object result = null;
            try
            {
                MethodInfo methodInfo = null;
                // Without types, the lookup is by name only, which throws AmbiguousMatchException
                // if the method is overloaded. With types, the parameter list must match exactly.
                if (types == null)
                { 
                    methodInfo = assType.GetMethod(method);
                }else
                {
                    methodInfo = assType.GetMethod(method, types);
                }
                // An unknown method name leaves methodInfo null, and that NullReferenceException
                // reaches the catch and is rethrown.
                result = methodInfo.Invoke(InstanceOB, paras);
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        static object CommonReflect_CFCA(string assemblyFilePath, string method, Type[] types = null, object[] paras = null)
        {
            object result = null;
            try
            {
                // Plain concatenation adds no separator, so assemblyFilePath must end with one.
                // For example, "C:\kit\" becomes "C:\kit\Interop.CryptoKitLib.dll".
                string dllPath = assemblyFilePath + "Interop.CryptoKitLib.dll";
                string fileName = "CryptoKitLib.CryptoAgentClass";
                result = CommonReflect(dllPath, fileName, method, types, paras);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            return result;
        }

        static object CommonReflect_CFCA(string method, Type assType, object InstanceOB, Type[] types = null, object[] paras = null)
        {
            object result = null;
            try
            {
                result = CommonReflect(method, assType, InstanceOB, types, paras);
            }
            catch (Exception ex)
            {
                // The exception is printed to the console, then rethrown with its original stack
                // trace.
                Console.WriteLine(ex);
                throw;
            }
            return result;
        }


        internal static bool ClearUseCerts(bool bSelfOrOthers)
        {
            // The parameter types come from the runtime types of the arguments, so this asks for
            // the overload taking a single Boolean.
            Type[] ts1 = { bSelfOrOthers.GetType() };
            object[] obj1 = { bSelfOrOthers };
            // Casting the returned object to bool throws if the method returned null.
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_ClearUseCerts", getType, InstanceOB, ts1, obj1);
        }

        internal static string SignFileDetached(string bstrSrcFile, string bstrFileHash, string bstrAlgorithm)
        {
            try
            {
                // Calling GetType on a null argument throws before any reflection happens, so
                // every string argument to these wrappers must be non-null.
                Type[] ts1 = { bstrSrcFile.GetType(), bstrFileHash.GetType(), bstrAlgorithm.GetType() };
                object[] obj1 = { bstrSrcFile, bstrFileHash, bstrAlgorithm };
                return SgccEcp.CommonReflect_CFCA("CFCA_SignFileDetached", getType, InstanceOB, ts1, obj1).ToString();
            }
            catch (Exception e)
            {
                // The library's own error text is logged before rethrowing. GetLastErrorDesc never
                // throws and yields "" when it cannot get the text.
                Pridevio.Security.Globals.logger.Error(SgccEcp.GetLastErrorDesc());
                throw (e);
            }
        }

        internal static string GetLastErrorDesc()
        {
            try
            {
                // No types and no parameters are passed, so the method is found by name alone and
                // invoked with no arguments.
                return SgccEcp.CommonReflect_CFCA("CFCA_GetLastErrorDesc",getType, InstanceOB).ToString();
            }
            catch (Exception e)
            {
                Pridevio.Security.Globals.logger.Error(e);
                return "";
            }
        }

        internal static string SignFile(string bstrSrcFile, string bstrFileHash, string bstrAlgorithm, string bstrSignedFile)
        {
            Type[] ts1 = { bstrSrcFile.GetType(), bstrFileHash.GetType(), bstrAlgorithm.GetType(), bstrSignedFile.GetType() };
            object[] obj1 = { bstrSrcFile, bstrFileHash, bstrAlgorithm, bstrSignedFile };
            // ToString on a null return value throws a NullReferenceException.
            return SgccEcp.CommonReflect_CFCA("CFCA_SignFile", getType, InstanceOB, ts1, obj1).ToString();
        }

        internal static bool AddUseCertByContent(string bstrCertContent)
        {
            Type[] ts1 = { bstrCertContent.GetType() };
            object[] obj1 = { bstrCertContent };
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_AddUseCertByContent", getType, InstanceOB, ts1, obj1);
        }

        internal static string EncryptFile(string bstrSrcFile, string bstrHashValue, string bstrAlgorithm, string bstrEncryptedFile)
        {
            Type[] ts1 = { bstrSrcFile.GetType(), bstrHashValue.GetType(), bstrAlgorithm.GetType(), bstrEncryptedFile.GetType() };
            object[] obj1 = { bstrSrcFile, bstrHashValue, bstrAlgorithm, bstrEncryptedFile };
            return SgccEcp.CommonReflect_CFCA("CFCA_EncryptFile", getType, InstanceOB, ts1, obj1).ToString();
        }

        internal static string EnvelopeFile(string bstrSrcFile, string bstrHashValue, string bstrAlgorithm, string bstrEncryptedFile)
        {
            Type[] ts1 = { bstrSrcFile.GetType(), bstrHashValue.GetType(), bstrAlgorithm.GetType(), bstrEncryptedFile.GetType() };
            object[] obj1 = { bstrSrcFile, bstrHashValue, bstrAlgorithm, bstrEncryptedFile };
            return SgccEcp.CommonReflect_CFCA("CFCA_EnvelopeFile", getType, InstanceOB, ts1, obj1).ToString();
        }

        internal static bool SelectSignCert(string certstr, string csplist)
        {
            Type[] ts1 = { certstr.GetType(), csplist.GetType() };
            object[] obj1 = { certstr, csplist };
            // The result is the boolean from CFCA_SelectSignCert, unboxed.
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_SelectSignCert", getType, InstanceOB, ts1, obj1);
        }

        internal static bool SelectEncryptCert(string certstr, string csplist)
        {
            Type[] ts1 = { certstr.GetType(), csplist.GetType() };
            object[] obj1 = { certstr, csplist };
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_SelectEncryptCert", getType, InstanceOB, ts1, obj1);
        }

        internal static bool VerifyFile(string bstrSignedFile, string srcFile)
        {
            Type[] ts1 = { bstrSignedFile.GetType(), srcFile.GetType() };
            object[] obj1 = { bstrSignedFile, srcFile };
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_VerifyFile", getType, InstanceOB, ts1, obj1);
        }

        internal static bool DecryptFileEnvelope(string bstrEnvelopedFile, string bstrEnvelopedMsg, string bstrCSPNameList, string bstrPainFile)
        {
            Type[] ts1 = { bstrEnvelopedFile.GetType(), bstrEnvelopedMsg.GetType(), bstrCSPNameList.GetType(), bstrPainFile.GetType() };
            object[] obj1 = { bstrEnvelopedFile, bstrEnvelopedMsg, bstrCSPNameList, bstrPainFile };
            // The arguments are passed in the same order as the Type array, and that order selects
            // the four-string overload.
            return (bool)SgccEcp.CommonReflect_CFCA("CFCA_DecryptFileEnvelope", getType, InstanceOB, ts1, obj1);
        }
    }
}
