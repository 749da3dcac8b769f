namespace FoxUnitRunner.Core.Execution;

/// <summary>
/// Contains the FoxAssert class definition as a VFP source string.
///
/// The assertion object records failures in its lPassed and cFailMessage
/// properties instead of showing dialogs, so tests can run headless.
/// </summary>
internal static class AssertScript
{
    /// <summary>
    /// VFP 9.0 source that defines the FoxAssert class.
    /// </summary>
    public const string FoxAssertClassDefinition = """
        DEFINE CLASS FoxAssert AS Custom
            lPassed      = .T.
            cFailMessage = ""

            *-- Equality ---------------------------------------------------

            PROCEDURE Equal(expected, actual, cMsg)
                IF !( TRANSFORM(expected) == TRANSFORM(actual) )
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = "Expected [" + TRANSFORM(expected) + "] but was [" + TRANSFORM(actual) + "]"
                    IF !EMPTY(cMsg)
                        THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                    ENDIF
                ENDIF
            ENDPROC

            *-- Boolean ----------------------------------------------------

            PROCEDURE True(condition, cMsg)
                IF !condition
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected condition to be .T.", cMsg)
                ENDIF
            ENDPROC

            PROCEDURE False(condition, cMsg)
                IF condition
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected condition to be .F.", cMsg)
                ENDIF
            ENDPROC

            *-- Null / Empty -----------------------------------------------

            PROCEDURE NotNull(value, cMsg)
                IF ISNULL(value)
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected non-null value", cMsg)
                ENDIF
            ENDPROC

            PROCEDURE NotEmpty(value, cMsg)
                IF EMPTY(value)
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected non-empty value", cMsg)
                ENDIF
            ENDPROC

            PROCEDURE NotNullOrEmpty(value, cMsg)
                IF ISNULL(value) OR EMPTY(value)
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected non-null and non-empty value", cMsg)
                ENDIF
            ENDPROC

            *-- Object type ------------------------------------------------

            PROCEDURE IsObject(value, cMsg)
                IF ISNULL(value) OR VARTYPE(value) != "O"
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected an object", cMsg)
                ENDIF
            ENDPROC

            PROCEDURE IsNotObject(value, cMsg)
                IF !ISNULL(value) AND VARTYPE(value) == "O"
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected a non-object", cMsg)
                ENDIF
            ENDPROC

            *-- Exception / Error ------------------------------------------

            PROCEDURE Throws(cExpression, cMsg)
                LOCAL llThrew
                llThrew = .F.
                TRY
                    &cExpression
                CATCH
                    llThrew = .T.
                ENDTRY
                IF !llThrew
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected an exception but none was thrown", cMsg)
                ENDIF
            ENDPROC

            PROCEDURE HasError(cMsg)
                THIS.lPassed      = .F.
                THIS.cFailMessage = IIF(EMPTY(cMsg), "Expected an error but none occurred", cMsg)
            ENDPROC

            PROCEDURE HasErrorNo(toEx, tnExpected, cMsg)
                IF VARTYPE(toEx) != "O" OR ISNULL(toEx)
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = "No exception object to check"
                    IF !EMPTY(cMsg)
                        THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                    ENDIF
                    RETURN
                ENDIF
                IF toEx.ErrorNo != tnExpected
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = "Expected error " + TRANSFORM(tnExpected) + ;
                        " but got " + TRANSFORM(toEx.ErrorNo)
                    IF !EMPTY(cMsg)
                        THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                    ENDIF
                ENDIF
            ENDPROC

            *-- Arrays -----------------------------------------------------

            PROCEDURE EqualsArrays(arr1, arr2, cMsg)
                LOCAL i
                IF TYPE("arr1", 1) != "A" OR TYPE("arr2", 1) != "A"
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = "Both arguments must be arrays"
                    IF !EMPTY(cMsg)
                        THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                    ENDIF
                    RETURN
                ENDIF
                IF ALEN(arr1) != ALEN(arr2)
                    THIS.lPassed      = .F.
                    THIS.cFailMessage = "Array sizes differ: " + ;
                        TRANSFORM(ALEN(arr1)) + " vs " + TRANSFORM(ALEN(arr2))
                    IF !EMPTY(cMsg)
                        THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                    ENDIF
                    RETURN
                ENDIF
                FOR i = 1 TO ALEN(arr1)
                    IF !( TRANSFORM(arr1[i]) == TRANSFORM(arr2[i]) )
                        THIS.lPassed      = .F.
                        THIS.cFailMessage = "Arrays differ at index " + TRANSFORM(i)
                        IF !EMPTY(cMsg)
                            THIS.cFailMessage = cMsg + " -> " + THIS.cFailMessage
                        ENDIF
                        RETURN
                    ENDIF
                ENDFOR
            ENDPROC

            *-- Control flow -----------------------------------------------

            PROCEDURE Fail(cMsg)
                THIS.lPassed      = .F.
                THIS.cFailMessage = IIF(EMPTY(cMsg), "Explicit failure", cMsg)
            ENDPROC

            PROCEDURE NotImplemented(cMsg)
                THIS.lPassed      = .F.
                THIS.cFailMessage = IIF(EMPTY(cMsg), "Not implemented", cMsg)
            ENDPROC

            *-- Diagnostics (headless: no-op) ------------------------------

            PROCEDURE MessageOut(cMsg)
                * no-op in headless runner
            ENDPROC
        ENDDEFINE
        """;
}
