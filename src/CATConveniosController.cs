/*
 * Serves the CAT_Convenios API: paged listings (general, financial, by entity, enrolments by
 * entity), a single lookup, lost invoices, create and update, file import, status changes and
 * payment application. Every action builds an Application.CAT_Convenios query or command, sends it
 * through Mediator and maps the reply. Reads, update and import use HandleResult. Create,
 * ChangeStatus and ApplyPayment use HandleResponse, so their success body is the handler's Message
 * rather than the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Application.CAT_Convenios;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class CATConveniosController : BaseApiController
    {
        [HttpGet("{Page?}/{Size?}")]
        public async Task<IActionResult> GetAll(int Page= 1,int Size= 15)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.List.Query{
              Page = Page,
              Size = Size
          });
          return HandleResult(Result);
        }

        [HttpGet("{Id}")]
        public async Task<IActionResult> Get(int Id)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.GetConvenio.Query{
              Id = Id
          });
          return HandleResult(Result);
        }

        [HttpGet("Financiero/{Page?}/{Size?}")]
        public async Task<IActionResult> GetFinancieroAll(int Page= 1,int Size= 15)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.ListFinanciero.Query{
              Page = Page,
              Size = Size
          });
          return HandleResult(Result);
        }

        [HttpGet("GetByEntity/{Id}/{Page?}/{Size?}")]
        public async Task<IActionResult> GetByEntity(int Id,int Page= 1,int Size= 15)
        {
          // Id is the route segment after GetByEntity, and paging uses the same optional segments
          // and defaults as GetAll.
          var Result = await Mediator.Send(new Application.CAT_Convenios.ListByEntity.Query{
              Id = Id, Page = Page, Size = Size
          });
          return HandleResult(Result);
        }

        [HttpGet("EnrollByAgreements/{Id}/{Page?}/{Size?}")]
        public async Task<IActionResult> EnrolledList(int Id,int Page= 1,int Size= 15)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.ListEnrollByEntity.Query{
              Id = Id, Page = Page, Size = Size
          });
          return HandleResult(Result);
        }

         [HttpGet("LostInvoices")]
        public async Task<IActionResult> LostInvoices()
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.ListLostInvoices.Query{});
          return HandleResult(Result);
        }
        
        [HttpPost()]
        public async Task<IActionResult> CreateAgreements(CATConveniosDto CATConvenios)
        {
          // CATConvenios is bound from the JSON body, and the create handler returns a Response,
          // so HandleResponse maps it.
          var Result = await Mediator.Send(new Application.CAT_Convenios.Create.Command{
              CATConvenios = CATConvenios
          });
          return HandleResponse(Result);
        }

       [HttpPut()]
        public async Task<IActionResult> UpdateAgreements(CATConveniosDto CATConvenios)
        {
          // No route id is taken; the whole DTO from the body goes to the Edit handler.
          var Result = await Mediator.Send(new Application.CAT_Convenios.Edit.Command{
              CATConvenios = CATConvenios
          });
          return HandleResult(Result);
        }

        [HttpPost("ImportData")]
        public async Task<IActionResult> OnPostImportData(IFormFile files)
        {
           // The uploaded file binds from multipart form data under the field name files and is
           // handed to the import handler as is.
           var Result =await Mediator.Send(new Application.CAT_Convenios.ImportData.Command
           {
               File =  files
           });

           return HandleResult(Result);
        }

        [HttpPost("ChangeStatus")]
        public async Task<IActionResult> ChangeStatus([FromForm]ChangeStatusDTO Status)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.ChangeStatus.Command{
              StatusRequest = Status
          });
          return HandleResponse(Result);
        }

        [HttpPost("ApplyPayment")]
        public async Task<IActionResult> ApplyPayment(ApplyPaymentDto Status)
        {
          var Result = await Mediator.Send(new Application.CAT_Convenios.ApplyPayment.Command{
              StatusRequest = Status
          });
          return HandleResponse(Result);
        }
        
    }
}
