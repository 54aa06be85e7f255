/*
 * Declares, nested inside the main window, the states a file transcription passes through, from
 * ready to finished, cancelled or failed.
 */
using System.Windows;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Net.Http;
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Text.Json;

namespace RalveLix;

public partial class MainWindow
{
    private enum EstadoTranscricaoArquivo
    {
        Pronto,
        Preparando,
        Carregando,
        Transcrevendo,
        Concluido,
        Cancelado,
        Erro
    }
}
