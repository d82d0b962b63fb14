using DataBrowser.Flow;
using DataBrowser.Flow.Steps;

namespace DataBrowser.Tests;

public class DefinitionTests
{
    [Fact]
    public void LoadReadsAttributesConstsAndNestedSteps()
    {
        var definition = new Definition();
        // Unknown step elements are skipped and a const without a name is dropped. NeedCookies
        // splits on commas.
        Assert.True(definition.Load("""
            <Definition Id="d1" Name="Demo" TimeOut="5000" Debug="true">
              <ErrorHandler><StepTimeout>step late</StepTimeout><Cancelled>stopped</Cancelled></ErrorHandler>
              <Consts><Parameter Name="a">1</Parameter><Parameter>no name</Parameter></Consts>
              <NeedCookies>sid,token</NeedCookies>
              <Steps>
                <Condition Expression="{go}" MaxLoopCount="3">
                  <Steps><Break /><Delay Seconds="1" /></Steps>
                </Condition>
                <NoSuchStep />
                <CrawlResult Input="{a}" />
              </Steps>
              <EndSteps><Progress /></EndSteps>
            </Definition>
            """));

        Assert.Equal("d1", definition.Id);
        Assert.Equal(5000, definition.TimeOut);
        Assert.True(definition.Debug);
        Assert.Equal("step late", definition.ErrorHandler.StepTimeout.Result);
        Assert.Equal("stopped", definition.ErrorHandler.Cancelled.Result);
        // Handlers absent from the XML stay null.
        Assert.Null(definition.ErrorHandler.TaskTimeout);
        Assert.Equal("1", Assert.Single(definition.Consts).Value);
        Assert.Equal(new[] { "sid", "token" }, definition.NeedCookies);
        Assert.Equal(new[] { StepType.Condition, StepType.CrawlResult }, definition.Steps.Select(s => s.Type));
        var condition = (Condition)definition.Steps[0];
        Assert.Equal(3, condition.MaxLoopCount);
        Assert.Equal(new[] { StepType.Break, StepType.Delay }, condition.Steps.Select(s => s.Type));
        Assert.Equal(StepType.Progress, Assert.Single(definition.EndSteps).Type);
    }

    [Fact]
    public void LoadRefusesOtherXml()
    {
        // A root other than Definition, or text that is not XML, makes Load return false rather
        // than throw.
        Assert.False(new Definition().Load("<Config />"));
        Assert.False(new Definition().Load("not xml"));
    }
}
