using System.Text.Json.Serialization;

namespace SolviLia.Models.Sequencer;

/// <summary>The action a test step performs; None is "no action".</summary>
[JsonConverter(typeof(StepTypeJsonConverter))]
public enum StepType
{
    None,
    Wait,
    SetDigital,
    ReadDigital,
    ReadAnalog,
    SetPwm,
    SquareWave,
    SendSpi,
    SpiSlaveRead,
    SpiClearBuffer,
    I2cWrite,
    I2cRead,
    I2cSlaveRead,
    I2cLoadTx,
    I2cClearBuffer,
    UartWrite,
    UartRead,
    UartClearBuffer,
    DaqAcquire,
    DaqAnalyze,
    LoopStart,
    LoopEnd,
    Check,
    Log,
    Comment,
    OperatorPrompt,
    Assign,
    MathOperation,
    StringOperation,
}
