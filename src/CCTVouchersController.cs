/*
 * Accepts new vouchers from the request body and returns single vouchers by integer id. Each
 * action wraps its input in a MediatR request and passes the outcome to HandleResult.
 */
using Application.CCTVouchers;
using Domain;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace API.Controllers
{
    public class CCTVouchersController : BaseApiController
    {
        [HttpPost]
        public async Task<IActionResult> CreateCCTVouchers(Domain.CCTVoucher voucher)
        {
            return HandleResult(await Mediator.Send(new Create.Command { CCTVoucher = voucher }));
        }

        /// <summary>
        /// The literal "id/" prefix keeps this route apart from other GET paths on the controller.
        /// </summary>
        [HttpGet("id/{id}")]
        public async Task<IActionResult> DetailCCTVouchers(int id)
        {
            return HandleResult(await Mediator.Send(new Detail.Query { Id = id }));
        }
    }
}
