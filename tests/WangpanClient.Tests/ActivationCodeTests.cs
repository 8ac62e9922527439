using System;
using Feedback;
using Xunit;

public class ActivationCodeTests
{
    [Fact]
    public void CodeIsNormalisedAndAWrongOneRefused()
    {
        Assert.Equal("0123456789ABCDEFGHJKMNPQR0", ActivationProtocol.NormalizeActivationCode("01234-56789 abcde-fghjk-mnpqr0"));
        // I is outside the alphabet, and the last character must be one of 048CGMRW.
        Assert.Throws<ArgumentException>(() => ActivationProtocol.NormalizeActivationCode("0123456789ABCDEFGHIKMNPQR0"));
        Assert.Throws<ArgumentException>(() => ActivationProtocol.NormalizeActivationCode("0123456789ABCDEFGHJKMNPQR1"));
    }
}
