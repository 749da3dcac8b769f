* A FoxAgent tool: greets someone a number of times.
DEFINE CLASS HelloTool AS FoxAgentTool
    ToolName = "hello"
    ToolDescription = "Greets someone a number of times"

    PROCEDURE Init
        DODEFAULT()
        This.ToolParameters.AddParameter("name", "string", "Who to greet", .T.)
        This.ToolParameters.AddParameter("times", "number", "How many greetings", .F.)
    ENDPROC

    PROCEDURE Execute(toContext)
        LOCAL loResult
        loResult = CREATEOBJECT("Empty")
        ADDPROPERTY(loResult, "Success", .T.)
        ADDPROPERTY(loResult, "Message", REPLICATE("Hello, " + toContext.Parameters.name + "! ", MAX(1, toContext.Parameters.times)))
        ADDPROPERTY(loResult, "Error", "")
        ADDPROPERTY(loResult, "Data", .NULL.)
        RETURN loResult
    ENDPROC
ENDDEFINE
