* FoxUnit tests of a small calculator. The HELP clause carries each test's attributes.
DEFINE CLASS CalculatorTests AS Custom
    PROCEDURE TestAdd HELP [Fact, Trait("Category", "Fast")]
        __assert.Equal(4, 2 + 2)
    ENDPROC

    PROCEDURE TestDivide HELP [Theory, DisplayName("Divides evenly")]
        __assert.Equal(2, 10 / 5)
    ENDPROC

    PROCEDURE TestPower HELP [Fact, Skip("Not written yet")]
        __assert.NotImplemented()
    ENDPROC

    PROCEDURE TestHelper
        * No HELP clause: not a test.
    ENDPROC
ENDDEFINE

DEFINE CLASS FormatterTests AS Custom
    PROCEDURE TestPadLeft HELP [Fact, Timeout(5000)]
        __assert.Equal("  7", PADL("7", 3))
    ENDPROC
ENDDEFINE
