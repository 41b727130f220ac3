/*
 * Writes levelled log lines to a file through one shared static instance. The init overloads and
 * the setters create that instance on first use and set path, level and prefix. log, info, warn
 * and error forward to write, which filters by level, builds a line with timestamp, prefix, level
 * tag and calling method, and appends it to the file. One of the creating calls must come before
 * logging, because the logging methods use the instance without creating it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace valsafen.util {
    public class VALSAFENLogger{
        /// <summary>
        /// Levels 0 to 9 are debug detail levels and 10 to 12 the ordinary severities; write
        /// filters the two ranges differently.
        /// </summary>
        public const int DEBUG = 0;
        public const int DEBUG1 = 1;
        public const int DEBUG2 = 2;
        public const int DEBUG3 = 3;
        public const int DEBUG4 = 4;
        public const int DEBUG5 = 5;
        public const int DEBUG6 = 6;
        public const int DEBUG7 = 7;
        public const int DEBUG8 = 8;
        public const int DEBUG9 = 9;
        public const int INFO = 10;
        public const int WARN = 11;
        public const int ERROR = 12;

        private static VALSAFENLogger _logger;
        private String _logPath;

        /// <summary>
        /// Creates the instance without a path, so a message that passes the filter afterwards
        /// throws until a path is set.
        /// </summary>
        public static void init() {
            if (_logger == null) {
                _logger = new VALSAFENLogger();
            }
        }

        public static void init(String logPath, int logLevel){
            init(logPath, logLevel, null);
        }
        /// <summary>
        /// Unlike the parameterless init, this overwrites path, level and prefix on an existing
        /// instance.
        /// </summary>
        public static void init(String logPath, int logLevel, string prefix) {
            if (_logger == null) {
                _logger = new VALSAFENLogger();
            }
            _logger._logPath = logPath;
            _logger._logLevel = logLevel;
            _logger._prefix = prefix;
        }
        public static void setPrefix(String prefix){
            if(_logger == null){
                _logger = new VALSAFENLogger();
            }
            _logger._prefix = prefix;
        }
        public static string getPrefix() {
            if (_logger == null) {
                _logger = new VALSAFENLogger();
            }
            return _logger._prefix ;
        }
        public static void setPath(String logPath){
            if(_logger == null){
                _logger = new VALSAFENLogger();
            }
            _logger._logPath = logPath;
        }
        public static void setLogLevel(int logLevel){
            if(_logger == null){
                _logger = new VALSAFENLogger();
            }
            _logger._logLevel = logLevel;
        }
        public static int getLogLevel(){
            if(_logger == null){
                _logger = new VALSAFENLogger();
            }
            return _logger._logLevel;
        }


        private int _logLevel = INFO;
        private String _newLine = Environment.NewLine;
        private String _prefix = "";
        private const String _INDENT = " ";

        private VALSAFENLogger() {
        }

        /// <summary>
        /// Every failure in writing, including a logger that was never created, surfaces here as a
        /// new Exception wrapping the original.
        /// </summary>
        public static void log(int level, String str){
            try {
                _logger.write(level, str);
            } catch (Exception ex) {
                throw new Exception("can't create logger : " + ex.Message, ex);
            }
        }

        public static void info(String str){
            try {
                _logger.write(INFO, str);
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        public static void warn(String str){
            try {
                _logger.write(WARN, str);
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        public static void error(String str){
            try {
                _logger.write(ERROR, str);
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        private void write(int level, String str){
            // With an INFO, WARN or ERROR setting, lower levels are dropped: at WARN, debug and
            // info lines are skipped while warn and error are kept.
            if (_logLevel == INFO || _logLevel == WARN || _logLevel == ERROR) {
                if (level < _logLevel) {
                    return;
                }
            }
            // With a debug setting N, debug levels up to N pass and info, warn and error always
            // pass: at DEBUG3, level 2 is written and level 5 is not.
            if ((level > _logLevel) && level != INFO && level != WARN && level != ERROR) {
                return;
            }

            try {
                if (_logPath == null || _logPath.Length == 0) {
                    throw new Exception("missing log file name");
                }

                // The lock keeps lines from concurrent threads in this process from interleaving;
                // the file is opened in append mode for each line and closed again.
                lock (this) {
                    String classMethod = getClassMethod();
                    StringBuilder log = new StringBuilder();
                    log.Append("[" + DateTime.Now.ToString() + "]").Append(_INDENT);
                    if (_prefix != null && _prefix.Length > 0) {
                        log.Append("[" + _prefix + "]").Append(_INDENT);
                    }
                    if (level == INFO) {
                        log.Append("[info]");
                    } else if (level == WARN) {
                        log.Append("[WARN]");
                    } else if (level == ERROR) {
                        log.Append("[ERROR]");
                    }
                    else if (level == DEBUG) {
                        log.Append("[debug]");
                    } else {
                        // Other debug levels carry their number, so level 3 yields [debug3].
                        log.Append("[debug");
                        if (level == DEBUG) {
                            log.Append("]");
                        } else {
                            log.Append(level.ToString()).Append("]");
                        }
                    }
                    log.Append(_INDENT).Append("[" + classMethod + "]").Append(_INDENT).Append(str);
                    using (StreamWriter sw = new StreamWriter(_logPath, true, System.Text.Encoding.UTF8)) {
                        sw.WriteLine(log.ToString());
                        sw.Close();
                    }
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        private String getClassMethod(){
            try {
                StackTrace stackTrace = new StackTrace(true);
                // Frame 0 is this method, frame 1 is write and frame 2 is log, info, warn or
                // error, so frame 3 is the code that called the logger; reaching write by another
                // path would name the wrong method.
                StackFrame caller = stackTrace.GetFrame(3);
                String className = caller.GetMethod().DeclaringType.Name;
                String methodName = caller.GetMethod().Name;
                return String.Format("{0}.{1}(), Line {2}", className, methodName, caller.GetFileLineNumber().ToString());
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
