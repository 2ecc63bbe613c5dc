namespace QopsModule {
    
    
    /// <summary>
    /// Options for different EOL styles
    /// </summary>
    public enum EOLStyle {
        
        /// <summary>
        /// Carriage Return and Line Feed: \r\n. Used in DOS/Windows text.
        /// </summary>
        CRLF,
        
        /// <summary>
        /// Unix style line feed only \n
        /// </summary>
        LF,
    }

    public enum QlikSenseAuthMode {
        Certificate,
        QopsProxyViaAzureAD,
        JWT
    }

    /// <summary>
    /// Current status of a reload execution
    /// </summary>
    public enum QlikStatus {
        NeverStarted,
        Triggered,
        Started,
        Queued,
        AbortInitiated,
        Aborting,
        Aborted,
        FinishedSuccess,
        FinishedFail,
        Skipped,
        Retry,
        Error,
        Reset
    }

    /// <summary>
    /// The QOM mode to use for cmdlets and actions
    /// </summary>
    public enum QopsMode {
        QlikSaaS = 3,

        QlikView = 2,

        QlikSense = 1
    }

    /// <summary>
    /// Serialization type for meta data
    /// </summary>
    public enum SerializationType {

        /// <summary>
        /// JavaScript Object Notation electronic data interchange format
        /// </summary>
        Json,

        /// <summary>
        /// YAML Ain't Markup Language object notation electronic data interchange format
        /// </summary>
        Yaml
    }
}
